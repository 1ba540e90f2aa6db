using System;
using System.Threading;

namespace psacommon
{
	/// <summary>
	/// Helper class for make single instance task
	/// </summary>
	public class ExclusiveTask : IDisposable
	{
		protected Mutex m_mutex;

		public ExclusiveTask(string name)
		{
			// Blocks until no other holder of this named mutex remains. Ownership lasts until
			// Dispose releases it.
			m_mutex = new Mutex(false,name);
			// wait to be sure the mutex will free		
			m_mutex.WaitOne();
		}

		~ExclusiveTask()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs at most once, because the field is nulled after release.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if(m_mutex != null)
			{
				if(disposing)
					m_mutex.ReleaseMutex();
				m_mutex.Close();
				m_mutex = null;
			}
		}
	}
}
