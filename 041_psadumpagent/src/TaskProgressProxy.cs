/*
 * Forwards progress reports of a long task to a CommonEnv's log. Log lines go to debug, and errors
 * and warnings go to their own calls. startTask returns a nested Task that logs its start when
 * built and its end on Dispose, so a using block brackets the task in the log.
 */
using System;

namespace psadumpagent
{
	/// <summary>
	/// Progress of a long task (e.g. a run of the mail backup program) into the environment's log.
	/// </summary>
	public class TaskProgressProxy : ITaskProgress
	{
		private readonly CommonEnv m_env;

		public TaskProgressProxy(CommonEnv env)
		{
			m_env = env;
		}

		public void addLog(string name)
		{
			m_env.addDebug(name);
		}

		public ITask startTask(string name)
		{
			return new Task(m_env, name);
		}

		public void showError(string message, string details)
		{
			m_env.addError(message, details);
		}

		public bool showWarning(string message, string details)
		{
			m_env.addWarning(message, details);
			// Returns true on every call, whatever the message or details.
			return true;
		}

		private class Task : ITask
		{
			private readonly CommonEnv m_env;
			private readonly string m_name;

			public Task(CommonEnv env, string name)
			{
				m_env = env;
				m_name = name;
				m_env.addDebug(string.Format("Task '{0}' started", name));
			}

			public void addLog(string name)
			{
				// Each line is prefixed with the task's name: task "backup" and line "done" give
				// "backup: done".
				m_env.addDebug(string.Format("{0}: {1}", m_name, name));
			}

			public void Dispose()
			{
				m_env.addDebug(string.Format("Task '{0}' finished", m_name));
			}
		}
	}
}
