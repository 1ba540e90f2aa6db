using System;
using ixvarel.Logger;

namespace psadumpagent
{
	/// <summary>
	/// Writes the log into the repository's log, the entries up to the verbose level: 0 errors,
	/// 1 warnings, 2 info, 3 debug, 4 trace.
	/// </summary>
	public class RepositoryLogWriter : AbstractLogWriter
	{
		private readonly RepositoryHelper m_repository;
		private readonly int m_verboseLevel;

		public RepositoryLogWriter(string name, RepositoryHelper repository, int verboseLevel)
			: base(name)
		{
			m_repository = repository;
			m_verboseLevel = verboseLevel;
		}

		private static int levelOf(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Error: return 0;
				case LogLevel.Warning: return 1;
				case LogLevel.Debug: return 3;
				case LogLevel.Trace: return 4;
				default: return 2;
			}
		}

		protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			return levelOf(level) <= m_verboseLevel;
		}

		protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
		{
			if (!string.IsNullOrEmpty(details))
				message = string.Format("{0} ( {1} )", message, details);
			switch (levelOf(level))
			{
				case 0: m_repository.LogError(message); break;
				case 1: m_repository.LogWarning(message); break;
				case 3: m_repository.LogDebug(message); break;
				case 4: m_repository.LogTrace(message); break;
				default: m_repository.LogInfo(message); break;
			}
		}
	}
}
