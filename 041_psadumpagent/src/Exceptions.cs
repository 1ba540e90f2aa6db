using System;
using ixvarel;

namespace psadumpagent
{
	/// <summary>
	/// An error, warning or info reported to the user; Uuid ties it to its line in the log.
	/// </summary>
	public class InformationalException : Exception
	{
		public InformationalException(string message)
			: this(Guid.Empty, message, null) { }

		public InformationalException(string message, Exception innerException)
			: this(Guid.Empty, message, innerException) { }

		public InformationalException(Guid uuid, string message)
			: this(uuid, message, null) { }

		public InformationalException(Guid uuid, string message, Exception innerException)
			: base(message, innerException)
		{
			Uuid = uuid;
		}

		public Guid Uuid { get; set; }
	}

	/// <summary>
	/// A failure of the backup or restore engine.
	/// </summary>
	public class BUException : Exception
	{
		public BUException(string message)
			: base(message) { }

		public BUException(string message, Exception innerException)
			: base(message, innerException) { }
	}

	/// <summary>
	/// A failure that ends the run; CommonEnv rethrows it wherever it is reported.
	/// </summary>
	public class BUFatalException : BUException
	{
		public BUFatalException(string message)
			: base(message) { }
	}

	/// <summary>
	/// A value the dump skips on purpose; the caller logs it at debug level only.
	/// </summary>
	public class SilentException : Exception
	{
		public SilentException(string message, Exception innerException)
			: base(message, innerException) { }
	}

	/// <summary>
	/// A panel tool ended with an error.
	/// </summary>
	public class UtilExecutionException : Exception
	{
		public UtilExecutionException(string message)
			: base(message) { }
	}

	/// <summary>
	/// A PHP helper of the panel (e.g. backup_restore_helper) failed or answered what cannot be
	/// read; ExecutionResult holds its exit code and output.
	/// </summary>
	public class ApiCliExecutionException : Exception
	{
		public ApiCliExecutionException(string message, ExecUtils.ExecResult executionResult)
			: base(message)
		{
			ExecutionResult = executionResult;
		}

		public ExecUtils.ExecResult ExecutionResult { get; private set; }
	}
}
