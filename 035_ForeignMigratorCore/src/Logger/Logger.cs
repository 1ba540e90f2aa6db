/*
 * Routes log entries to a shared list of writers and manages a stack of sessions that scope error
 * and warning handling. Log and the level helpers pass each entry to every registered writer, and
 * at most one writer exists per concrete type. OpenSession pushes a new session, and OnError and
 * OnWarning then subscribe to it. ProcessError and ProcessWarning call its handlers at once and
 * rethrow the exception when none cancels it. RegisterError and RegisterWarning collect exceptions
 * for a later ProcessRegistered call, and CloseSession pops the session, hands its pending
 * exceptions to the parent and drops its handlers.
 */
using System;
using System.Collections;


namespace ForeignMigratorCore.Logger
{
	#region LogLevel
	/// <summary>
	/// Each level is its own bit within a byte.
	/// </summary>
	[Serializable, Flags]
	public enum LogLevel : byte
	{
		Debug = 0x01,
		Info = 0x02,
		Warning = 0x04,
		Error = 0x08,
		Admin = 0x10,
		Trace = 0x20,
		/// <summary>
		/// Entries of FileLog (handled exceptions): technical logs only.
		/// </summary>
		Information = 0x40,
	}
	#endregion


	/// <summary>
	/// Provides log mechanisms.
	/// </summary>
	public class Logger
	{
		#region Session
		/// <summary>
		/// State of one session: its handlers and the exceptions registered but not yet processed.
		/// The lists are created on first access, so a session that never registers anything
		/// allocates none.
		/// </summary>
		private class Session: IDisposable
		{
			private IList			m_errors;
			private IList			m_warnings;
			public ErrorEventHandler m_ErrorHandler;
			public ErrorEventHandler m_WarningHandler;

			public IList Errors
			{
				get 
				{ 
					if (m_errors == null)
						m_errors = new ArrayList();
					return m_errors;
				}
			}

			public IList Warnings
			{
				get 
				{ 
					if (m_warnings == null)
						m_warnings = new ArrayList();
					return m_warnings;
				}
			}

			/// <summary>
			/// Appends this session's pending exceptions to the given session; CloseSession uses
			/// this to pass them to the parent.
			/// </summary>
			public void CopyTo(Session session)
			{
				if (m_errors != null)
				{
					foreach (Exception error in m_errors)
						session.Errors.Add(error);
				}
				if (m_warnings != null)
				{
					foreach (Exception warn in m_warnings)
						session.Warnings.Add(warn);
				}
			}

			#region IDisposable Members
			/// <summary>
			/// Unsubscribes every handler and empties both lists, so handlers added inside a
			/// session stop firing once it closes, while the parent's handlers are untouched.
			/// </summary>
			public void Dispose()
			{
				cleanupErrorHandler();
				cleanupWarningHandler();
				cleanupErrors();
				cleanupWarnings();
				System.GC.SuppressFinalize(this);
			}
			private void cleanupWarnings()
			{
				if (m_warnings != null )
				{
					m_warnings.Clear();
					m_warnings = null;
				}
			}
			private void cleanupErrors()
			{
				if (m_errors != null)
				{
					m_errors.Clear();
					m_errors = null;
				}
			}
			private void cleanupWarningHandler()
			{
				if (m_WarningHandler != null )
				{
					foreach (ErrorEventHandler h in m_WarningHandler.GetInvocationList())
						m_WarningHandler -= h;
					m_WarningHandler = null;
				}
			}
			private void cleanupErrorHandler()
			{
				if (m_ErrorHandler != null )
				{
					foreach (ErrorEventHandler h in m_ErrorHandler.GetInvocationList())
						m_ErrorHandler -= h;
					m_ErrorHandler = null;
				}
			}
			#endregion
		}

		#endregion

		#region SessionList
		/// <summary>
		/// Keeps sessions as a stack: m_sessionList holds the ids in open order with the current
		/// one last, and m_sessions maps each id to its Session.
		/// </summary>
		private class SessionList
		{
			#region Members
			/// <summary>
			/// Fixed id of the bottom session, which the static constructor opens and which is
			/// never removed.
			/// </summary>
			private static readonly Guid m_rootSessionId = new Guid("{603B4DAC-3519-41ea-8EDB-C0ACB494BF1E}");
			private static Guid m_currentSessionId;
			private static IList m_sessionList;
			private static Hashtable m_sessions;
			#endregion
			#region Properties
			public static Session CurrentSession { get { return getSession(m_currentSessionId); } }
			#endregion

			static SessionList()
			{
				m_sessions = new Hashtable();
				m_sessionList = new ArrayList();
				// Opening the root here guarantees that a current session exists before any Logger
				// call.
				openSession(m_rootSessionId);
			}

			public static void OpenSession() { openSession(Guid.NewGuid()); }
			public static void CloseSession()
			{
				lock (typeof(SessionList))
				{
					// The root session is never closed; when it is the only session open, the call
					// does nothing.
					if (m_sessionList.Count == 1) return;//root session
					Session session = Logger.currentSession;
					m_sessions.Remove(m_currentSessionId);
					m_sessionList.RemoveAt(m_sessionList.Count - 1);
					// The previous session becomes current before CopyTo runs, so the pending
					// exceptions land in the parent. For a stack of root, A and B, closing B makes
					// A current and moves B's registered errors into A.
					m_currentSessionId = (Guid)m_sessionList[m_sessionList.Count - 1];
					session.CopyTo(Logger.currentSession);
					session.Dispose();
				}
			}

			private static void openSession(Guid sessionId)
			{
				lock (typeof(SessionList))
				{
					m_sessions.Add(sessionId, new Session());
					m_sessionList.Add(sessionId);
					m_currentSessionId = sessionId;
				}
			}
			private static Session getSession(Guid sessionId)
			{
				lock (m_sessions)
					return (Session) m_sessions[sessionId];
			}
		}
		#endregion

		#region EventProcessor
		private class EventProcessor
		{
			/// <summary>
			/// Calls each handler separately with the same args and a null sender, and an exception
			/// thrown by a handler is swallowed before the next handler runs. Returns true as soon
			/// as a handler sets Canceled, and false when there are no handlers or none cancels.
			/// </summary>
			public static bool Process(ErrorEventHandler eventHandler, Exception ex)
			{
				if (eventHandler == null) return false;
                var args = new ErrorEventArgs(ex);
				foreach (ErrorEventHandler handler in eventHandler.GetInvocationList())
				{
					try
					{
						handler(null, args);
						if (args.Canceled) return true;
					}
					catch {}
				}
				return false;
			}
			public static void Register(IList eventList, Exception ex)
			{
				eventList.Add(ex);
			}

			/// <summary>
			/// Stops at the first exception that no handler cancels and throws it. The list is left
			/// as it was, and clearing it is up to ResetRegistred.
			/// </summary>
			public static void ProcessRegistered(ErrorEventHandler eventHandler, IList eventList)
			{
				foreach (Exception ex in eventList)
				{
					if (!Process(eventHandler, ex))
						throw ex;
				}
			}

			public static void ResetRegistred(IList eventlist)
			{
				eventlist.Clear();
			}

		}
		#endregion
		private static IList m_writers = new ArrayList();

        /// <summary>
        /// Subscribes to the session that is current at the time of the call. After OpenSession,
        /// add and remove refer to the new session, and the handler goes away when that session
        /// closes.
        /// </summary>
        public static event ErrorEventHandler OnError
        {
            add { currentSession.m_ErrorHandler += value; }
            remove { currentSession.m_ErrorHandler -= value; }
        }
        public static event ErrorEventHandler OnWarning
        {
            add { currentSession.m_WarningHandler += value; }
            remove { currentSession.m_WarningHandler -= value; }
        } 
        #region Writers 'manipulation'
		/// <summary>
		/// Adds new writer to writers list.
		/// </summary>
		/// <param name="writer">Writer that will be added to writers list.</param>
		/// <returns>Added log writer.</returns>
		public static AbstractLogWriter AddLogWriter(AbstractLogWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");
			lock (m_writers)
			{
				// A duplicate name is rejected. A writer whose type is already present is not
				// added; the existing writer of that type is returned instead, so callers should
				// use the return value.
				if(GetLogWriter(writer.Name)!= null)
					throw new ArgumentException("Writer with name \"" + writer.Name + "\" alredy exists");
				Type t = writer.GetType();
				foreach (AbstractLogWriter existingWriter in m_writers)
				{
					if (existingWriter.GetType() == t)
						return existingWriter;
				}
				m_writers.Add(writer);
				return writer;
			}
		}
		/// <summary>
		/// Retrieves array of currently working log writers.
		/// </summary>
		/// <returns>A <see cref= "AbstractLogWriter"/> array.</returns>
		public static AbstractLogWriter[] GetLogWriters(Type logWriterType)
		{
            if (logWriterType == null)
                return new AbstractLogWriter[0];
			lock (m_writers)
			{
				var res = new ArrayList();
				foreach (AbstractLogWriter writer in m_writers)
				{
					// Uses an exact type match, so writers of derived types are not returned.
					if (writer.GetType().Equals(logWriterType))
						res.Add(writer);
				}
                return (AbstractLogWriter[])res.ToArray(typeof(AbstractLogWriter));
			}
		}
        /// <summary>
        /// Retrive log writer with specified name.
        /// </summary>
        /// <param name="name">Name of log writer</param>
        /// <returns>A <see cref= "AbstractLogWriter"/>.</returns>
        public static AbstractLogWriter GetLogWriter(string name)
        {
            lock (m_writers)
            {
                foreach (AbstractLogWriter writer in m_writers)
                {
                    if (writer.Name == name)
                        return writer;
                }
                return null;
            }
        }
		/// <summary>
		/// Removes specified log writer from writers list.
		/// </summary>
		/// <param name="logWriterType">see cref="GetLogWriters"/></param>
		public static void RemoveLogWriter(Type logWriterType)
		{
            if (logWriterType == null)
                return;
			lock (m_writers)
			{
				// Removes only the most recently added writer of that type, and AddLogWriter keeps
				// at most one per type.
				for (int i = m_writers.Count - 1; i >= 0 ; i--)
				{
					if (m_writers[i].GetType() == logWriterType)
					{
						m_writers.RemoveAt(i);
						break;
					}
				}
			}
		}
		#endregion

		#region Log Sessions
		#region Class Session
		#region Members
		#endregion
		#region Properties
		/// <summary>
		/// Looked up on every access, so it reflects the latest OpenSession or CloseSession.
		/// </summary>
		private static Session currentSession{ get { return SessionList.CurrentSession; } }
		#endregion

		#region Methods
		public static void OpenSession() { SessionList.OpenSession(); }
		public static void CloseSession() { SessionList.CloseSession(); }
		public static void ProcessError(Exception ex)
		{
			// With no handler, or no handler setting Canceled, the exception is rethrown to the
			// caller.
			if (!EventProcessor.Process(currentSession.m_ErrorHandler, ex))
				throw ex;
		}
		public static void RegisterError(Exception ex) { EventProcessor.Register(currentSession.Errors, ex); }
		public static void ProcessRegisteredErrors() { EventProcessor.ProcessRegistered(currentSession.m_ErrorHandler, currentSession.Errors); }
		public static void ResetRegistredErrors() { EventProcessor.ResetRegistred(currentSession.Errors); }
		public static void ProcessWarning(Exception ex)
		{
			if (!EventProcessor.Process(currentSession.m_WarningHandler, ex))
				throw ex;
		}
		public static void RegisterWarning(Exception ex) { EventProcessor.Register(currentSession.Warnings, ex); }
		public static void ProcessRegisteredWarnings() { EventProcessor.ProcessRegistered(currentSession.m_WarningHandler, currentSession.Warnings); }
		public static void ResetRegistredWarnings() { EventProcessor.ResetRegistred(currentSession.Warnings); }
		#endregion
		#endregion
		#endregion

		#region Static Log methods
		public static void Log(LogLevel level, string message, string details)
		{
			// Writers are called in the order they were added, under the list lock, so concurrent
			// Log calls run one after another. A writer that throws is skipped without affecting
			// the others or the caller.
			lock (m_writers)
			{
				foreach (AbstractLogWriter writer in m_writers)
				{
					try
					{
						writer.WriteLog(level, message, details);
					}
					catch (Exception)
					{
					}
				}
			}
		}
		public static void Log(LogData logData)
		{
			lock(m_writers)
			{
				foreach (AbstractLogWriter writer in m_writers)
				{
					try
					{
						writer.WriteLog(logData);
					}
					catch (Exception)
					{
					}
				}
			}
		}
		public static void IgnoreError(string description, Exception ex)
        {
            // The exception's full text goes into the message and the message chain from
            // GetExceptionMessage goes into the details, logged as a warning.
            if (ex != null)
                Warning(string.Format("Exception ignored: {0} ( {1} )", description, ex.ToString()), GetExceptionMessage(ex));
            else
                Warning(string.Format("Exception ignored: {0}", description), null);
		}
		public static void IgnoreError(Exception ex)
		{
			IgnoreError(string.Empty, ex);
		}
		public static void Debug(string message, string details)
		{
			Log(LogLevel.Debug, message, details);
		}
		public static void Debug(string message)
		{
			Debug(message, null);
		}
		public static void Info(string message, string details)
		{
			Log(LogLevel.Info, message, details);
		}
		public static void Info(string message)
		{
			Info(message, null);
		}
		public static void Warning(string message, string details)
		{
			Log(LogLevel.Warning, message, details);
		}
		public static void Warning(string message)
		{
			Warning(message, null);
		}
		public static void Admin(string message, string details)
		{
			Log(LogLevel.Admin, message, details);
		}
		public static void Admin(string message)
		{
			Admin(message, null);
		}
		public static void Error(string message, string details)
		{
			Log(LogLevel.Error, message, details);
		}
		public static void Error(string message, Exception error)
		{
			// error must not be null, since its ToString() text becomes the details.
			Log(LogLevel.Error, message, error.ToString());
		}
		public static void Error(string message)
		{
			Log(LogLevel.Error, message, null);
		}

		/// <summary>
		/// Retrieves details from exception instance.
		/// </summary>
		/// <param name="ex">Exception instance that will be parsed.</param>
		/// <returns>Return string that contains information about specified exception.</returns>
		[Obsolete]
		private static string GetExceptionMessage(Exception ex)
		{
			// Reflection wrappers are unwrapped recursively, so the reported message is the one
			// from the invoked code.
			if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
				return GetExceptionMessage(ex.InnerException);
			System.Text.StringBuilder retval = new System.Text.StringBuilder(300);
			retval.Append(ex.Message);
			retval.Append(Environment.NewLine);
			// Each inner message gets its own line after a header. For "A" with inner "B" the
			// result is "A", "Additional error information:" and "B", each followed by a newline.
			if (ex.InnerException != null)
			{
				retval.Append("Additional error information:");
				retval.Append(Environment.NewLine);
				do
				{
					ex = ex.InnerException;
					retval.Append(ex.Message);
					retval.Append(Environment.NewLine);
				}
				while(ex.InnerException != null);
			}
			return retval.ToString();
		}
		#endregion
	}
}
