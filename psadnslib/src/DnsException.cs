using System;

namespace psadnslib
{
	/// <summary>
	/// The error codes of a query that a name server answered with an error: 9000 plus the answer's
	/// code (RCODE).
	/// </summary>
	public enum DnsQueryReturnCode : ulong
	{
		FormatError = 9001,
		ServerFailure = 9002,
		NonExistentName = 9003,
		NotImplemented = 9004,
		Refused = 9005,
	}

	/// <summary>
	/// A query that failed. ErrorCode is a DnsQueryReturnCode when the name server answered with an
	/// error, else a system error code (1460: no answer in time).
	/// </summary>
	public class DnsException : Exception
	{
		private ulong errorCode;

		public DnsException(string message, ulong errorCode, Exception inner) : base(message, inner)
		{
			this.errorCode = errorCode;
		}

		public ulong ErrorCode
		{
			get { return errorCode; }
		}
	}
}
