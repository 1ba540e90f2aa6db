using System;
using System.Reflection;
using System.Text;
using System.Collections;
using ixvarel;
using System.Xml.Linq;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace ixvarel.Logger
{
	///////////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// The Logger class provides access to the backup logging features.
	/// </summary>
	public class Logger
	{
		public const int MAX_DISPLAY_ERRORS = 10;

		/// <summary>
		/// Registers a callback to be invoked in case of error.
		/// </summary>
		public static event ErrorEventHandler OnError {
			// Handlers attach to whichever session is current at subscription time, so a handler
			// added inside an OpenSession/CloseSession pair is dropped when that session closes.
			add { currentSession.m_ErrorHandler += value; }
			remove { currentSession.m_ErrorHandler -= value; }
		}

		/// <summary>
		/// Registers a callback to be invoked in case of warning.
		/// </summary>
		public static event ErrorEventHandler OnWarning {
			add { currentSession.m_WarningHandler += value; }
			remove { currentSession.m_WarningHandler -= value; }
		}

		/// <summary>
		/// Registers a callback to be invoked in case of information report.
		/// </summary>
		public static event ErrorEventHandler OnInfo {
			add { currentSession.m_InfoHandler += value; }
			remove { currentSession.m_InfoHandler -= value; }
		}

		/// <summary>
		/// Returns current session.
		/// </summary>
		private static Session currentSession {
			get { return SessionList.CurrentSession; }
		}

		/// <summary>
		/// Static constructor.
		/// </summary>
		static Logger()
		{
			m_writers = new ArrayList();
		}

		/// <summary>
		/// Adds log writer object.
		/// </summary>
		/// <param name="writer">
		/// Log writer.
		/// </param>
		/// <returns>
		/// Log writer.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// If log writer is null.
		/// </exception>
		public static AbstractLogWriter AddLogWriter(AbstractLogWriter writer)
		{
			if(writer == null) {
				throw new ArgumentNullException("writer");
			}
			lock(m_writers) {
				// A writer is unique by name and by concrete type; a second writer matching either
				// returns the existing one, and the caller must use the returned instance.
				AbstractLogWriter existingWriter = GetLogWriter(writer.Name);
				if(existingWriter != null) {
					// existing writer v existing name.
					// no new writer.
					return existingWriter;
				}
				// writer of an existing type.
				// no new writer.
				Type newLogWriterType = writer.GetType();
				foreach(AbstractLogWriter existLogWriter in m_writers) {
					if(existLogWriter.GetType() == newLogWriterType) {
						return existLogWriter;
					}
				}
				// new writer & new name.
				// add new writer.
				m_writers.Add(writer);
				return writer;
			}
		}

		/// <summary>
		/// Get log writers registered by type.
		/// </summary>
		/// <param name="logWriterType">
		/// Type of log writer.
		/// </param>
		/// <returns>
		/// Registered log writers.
		/// </returns>
		public static AbstractLogWriter[] GetLogWriters(Type logWriterType)
		{
			if(logWriterType == null) {
				return new AbstractLogWriter[] {};
			}
			lock(m_writers) {
				ArrayList result = new ArrayList();
				foreach(AbstractLogWriter writer in m_writers) {
					if(writer.GetType().Equals(logWriterType)) {
						result.Add(writer);
					}
				}
				return (AbstractLogWriter[])result.ToArray(typeof(AbstractLogWriter));
			}
		}

		/// <summary>
		/// Gets log writer object.
		/// </summary>
		/// <param name="name">
		/// Log writer name.
		/// </param>
		/// <returns>
		/// Log writer.
		/// </returns>
		public static AbstractLogWriter GetLogWriter(string name)
		{
			lock(m_writers) {
				foreach(AbstractLogWriter writer in m_writers) {
					if(writer.Name == name) {
						return writer;
					}
				}
				return null;
			}
		}
		
		/// <summary>
		/// Removes log writer by its type.
		/// </summary>
		/// <param name="logWriterType">
		/// Type of log writer.
		/// </param>
		public static void RemoveLogWriter(Type logWriterType)
		{
			if(logWriterType == null) {
				return;
			}
			lock(m_writers) {
				// Only the most recently added writer of the type is removed; since AddLogWriter
				// allows one per type, that is the only one.
				for(int id = m_writers.Count-1; id >= 0; id--) {
					if(m_writers[id].GetType() == logWriterType) {
						m_writers.RemoveAt(id);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Opens new logging session.
		/// </summary>
		public static void OpenSession()
		{
			SessionList.OpenSession();
		}

		/// <summary>
		/// Closes this logging session and copies all registered error, warning and information messages to root session.
		/// </summary>
		public static void CloseSession()
		{
			SessionList.CloseSession();
		}

		/// <summary>
		/// Processes error that is invoked the OnError event.
		///	Writes log information about error.
		/// </summary>
		/// <param name="ex">Exception.</param>
		public static void ProcessError(Exception ex)
		{
			// The original exception is rethrown when no handler exists or none set Canceled; a
			// handler must cancel for processing to count as handled.
			if(!EventProcessor.Process(currentSession.m_ErrorHandler, ex, null)) {
				throw ex;
			}
		}
		
		/// <summary>
		/// Registers error for post processing. Caller have to call ProcessRegisteredErrors() method.
		/// </summary>
		public static void RegisterError(Exception ex)
		{
			// The report is sent before the error is stored, so every registered error, warning or
			// info also goes to the feedback tool whenever feedback is allowed.
			sendReport(ex.Message, ex.ToString());
			EventProcessor.Register(currentSession.Errors, ex);
		}

		/// <summary>
		/// Processes all registered errors.
		/// </summary>
		public static void ProcessRegisteredErrors()
		{
			EventProcessor.ProcessRegistered(currentSession.m_ErrorHandler, currentSession.Errors, null);
		}

		/// <summary>
		/// Processes all registered errors.
		/// </summary>
		public static void ProcessRegisteredErrors(object userData)
		{
			EventProcessor.ProcessRegistered(currentSession.m_ErrorHandler, currentSession.Errors, userData);
		}

		/// <summary>
		/// Resets all registered errors.
		/// </summary>
		public static void ResetRegistredErrors()
		{
			EventProcessor.ResetRegistred(currentSession.Errors);
		}

		/// <summary>
		/// Processes warning that is invoked the OnWarning event.
		///	Writes log information about warning.
		/// </summary>
		/// <param name="ex">Exception.</param>
		public static void ProcessWarning(Exception ex)
		{
			if(!EventProcessor.Process(currentSession.m_WarningHandler, ex, null)) {
				throw ex;
			}
		}

		/// <summary>
		/// Registers warning for post processing. Caller have to call ProcessRegisteredWarnings() method.
		/// </summary>
		public static void RegisterWarning(Exception ex)
		{
			sendReport(ex.Message, ex.ToString());
			EventProcessor.Register(currentSession.Warnings, ex);
		}
		
		/// <summary>
		/// Processes all registered warnings.
		/// </summary>
		public static void ProcessRegisteredWarnings()
		{
			EventProcessor.ProcessRegistered(currentSession.m_WarningHandler, currentSession.Warnings, null);
		}

		/// <summary>
		/// Processes all registered warnings.
		/// </summary>
		public static void ProcessRegisteredWarnings(object userData)
		{
			EventProcessor.ProcessRegistered(currentSession.m_WarningHandler, currentSession.Warnings, userData);
		}
		
		/// <summary>
		/// Resets all registered warnings.
		/// </summary>
		public static void ResetRegistredWarnings()
		{
			EventProcessor.ResetRegistred(currentSession.Warnings);
		}

		/// <summary>
		/// Registers information message for post processing. Caller have to call ProcessRegisteredInfo() method.
		/// </summary>
		public static void RegisterInfo(Exception ex)
		{
			sendReport(ex.Message, ex.ToString());
			EventProcessor.Register(currentSession.Infos, ex);
		}
		
		/// <summary>
		/// Processes all registered informations.
		/// </summary>
		public static void ProcessRegisteredInfos(object userData)
		{
			// Infos are handed to the info handlers registered through OnInfo.
			EventProcessor.ProcessRegistered(currentSession.m_InfoHandler, currentSession.Infos, userData);
		}

		/// <summary>
		/// Resets all registered informations.
		/// </summary>
		public static void ResetRegistredInfos()
		{
			EventProcessor.ResetRegistred(currentSession.Infos);
		}

		/// <summary>
		/// Sends message to the webhosting Feedback Service.
		/// </summary>
		private static void sendReport(string message, string trace) {
			// No report leaves the machine unless the user has allowed feedback in the
			// configuration.
			if (!Config.IsFeedbackAllowed) {
				return;
			}
			XDocument d = new XDocument(
				new XDeclaration("1.0", null, null),
				new XElement("error",
					new XElement("component", "backup-agent"),
					new XElement("message", new XText(message)),
					new XElement("file", "backup, general"),
					new XElement("line", "0"),
					new XElement("trace", new XText(trace))
				)
			);
			// The writer reports UTF-8 so the XML declaration says utf-8 instead of the utf-16 a
			// plain StringWriter would give.
			using (StringWriter stringWriter = new Utf8StringWriter()) {
				d.Save(stringWriter, SaveOptions.DisableFormatting);
				string xml = stringWriter.ToString();
				// The report XML is also written at Debug level, so it reaches every registered
				// writer that accepts Debug.
				Logger.Debug("send-error-report", xml);
				Process process = ExecUtils.execExtUtilAsync(
						Path.Combine(Config.ZalnotorBinDir, "send-error-report"), new string[] { "pmm" },
						xml, true, false);
				// The utility runs asynchronously; its output stream is closed right away because
				// nothing reads it.
				process.StandardOutput.Close();
			}
		}

		/// <summary>
		/// Writes log string.
		/// </summary>
		/// <param name="level">
		/// Log level.
		/// </param>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="details">
		/// Detail description.
		/// </param>
		public static void Log(LogLevel level, string message, string details)
		{
			// A failing writer is skipped silently so one broken sink cannot stop logging to the
			// others or throw into the caller.
			lock(m_writers) {
				foreach(AbstractLogWriter writer in m_writers) {
					try {
						writer.WriteLog(level, message, details);
					} catch(Exception) {
					}
				}
			}
		}

		/// <summary>
		/// Writes log string.
		/// </summary>
		/// <remarks>
		/// This overload accepts a structure of message's items.
		/// </remarks>
		/// <param name="logData">
		/// Message items in one holder.
		/// </param>
		public static void Log(LogData logData)
		{
			lock(m_writers) {
				foreach(AbstractLogWriter writer in m_writers) {
					try {
						writer.WriteLog(logData);
					} catch(Exception) {
					}
				}
			}
		}

		/// <summary>
		/// Ignores error and writes warning about exception.
		/// </summary>
		/// <param name="description">
		/// Error description.
		/// </param>
		/// <param name="ex">
		/// Exception information.
		/// </param>
		public static void IgnoreError(string description, Exception ex)
		{
			if(ex != null) {
				Warning(string.Format("Exception ignored: {0} ( {1} )", description, ex.ToString()),
						GetExceptionMessage(ex));
			} else {
				Warning(string.Format("Exception ignored: {0}", description));
			}
		}

		/// <summary>
		///  Ignores error and writes warning about exception.
		/// </summary>
		/// <param name="ex">
		/// Exception information.
		/// </param>
		public static void IgnoreError(Exception ex)
		{
			IgnoreError(string.Empty, ex);
		}

		/// <summary>
		/// Writes log string with level 'Trace'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="details">
		/// Detail description.
		/// </param>
		public static void Trace(string message, string details)
		{
			Log(LogLevel.Trace, message, details);
		}

		/// <summary>
		/// Writes log string with level 'Debug'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="details">
		/// Detail description.
		/// </param>
		public static void Debug(string message, string details)
		{
			Log(LogLevel.Debug, message, details);
		}

		/// <summary>
		/// Writes log string with level 'Debug'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		public static void Debug(string message)
		{
			Debug(message, null);
		}

		/// <summary>
		/// Writes log string with level 'Info'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="details">
		/// Detail description.
		/// </param>
		public static void Info(string message, string details)
		{
			Log(LogLevel.Info, message, details);
		}

		/// <summary>
		/// Writes log string with level 'Info'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		public static void Info(string message)
		{
			Info(message, null);
		}

		/// <summary>
		/// Writes log string with level 'Warning'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="details">
		/// Detail description.
		/// </param>
		public static void Warning(string message, string details)
		{
			Log(LogLevel.Warning, message, details);
		}

		/// <summary>
		/// Writes log string with level 'Warning'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		public static void Warning(string message)
		{
			Warning(message, null);
		}

		/// <summary>
		/// Writes log string with level 'Admin'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="details">
		/// Detail description.
		/// </param>
		public static void Admin(string message, string details)
		{
			Log(LogLevel.Admin, message, details);
		}

		/// <summary>
		/// Writes log string with level 'Admin'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		public static void Admin(string message)
		{
			Admin(message, null);
		}

		/// <summary>
		/// Writes log string with level 'Error'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="details">
		/// Detail description.
		/// </param>
		public static void Error(string message, string details)
		{
			Log(LogLevel.Error, message, details);
		}

		/// <summary>
		/// Writes log string with level 'Error'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		/// <param name="error">
		/// Exception object.
		/// </param>
		public static void Error(string message, Exception error)
		{
			// Throws NullReferenceException when error is null, unlike IgnoreError, which accepts
			// a null exception.
			Log(LogLevel.Error, message, error.ToString());
		}

		/// <summary>
		/// Writes log string with level 'Error'.
		/// </summary>
		/// <param name="message">
		/// Message.
		/// </param>
		public static void Error(string message)
		{
			Log(LogLevel.Error, message, null);
		}

		/// <summary>
		/// Gets exception's message.
		/// </summary>
		[Obsolete]
		private static string GetExceptionMessage(Exception ex)
		{
			// Reflection wrappers are unwrapped so the message reflects the exception thrown by
			// the invoked method.
			if(ex is TargetInvocationException && ex.InnerException != null) {
				return GetExceptionMessage(ex.InnerException);
			}
			StringBuilder strMessage = new StringBuilder(300);
			strMessage.Append(ex.Message);
			strMessage.Append(Environment.NewLine);
			if(ex.InnerException != null) {
				strMessage.Append("Additional error information:");
				strMessage.Append(Environment.NewLine);
				// Each inner exception message goes on its own line, outermost first; e.g. A
				// wrapping B wrapping C gives A, the header, B, C.
				do {
					ex = ex.InnerException;
					strMessage.Append(ex.Message);
					strMessage.Append(Environment.NewLine);
				} while(ex.InnerException != null);
			}
			return strMessage.ToString();
		}

		///////////////////////////////////////////////////////////////////////////
		#region private

		private class Session : IDisposable 
		{
			private IList m_errors;
			private IList m_warnings;
			private IList m_infos;
		
			public ErrorEventHandler m_ErrorHandler;
			public ErrorEventHandler m_WarningHandler;
			public ErrorEventHandler m_InfoHandler;

			public IList Errors {
				get {
					if(m_errors == null) {
						m_errors = new ArrayList();
					}
					return m_errors;
				}
			}
		
			public IList Warnings {
				get {
					if(m_warnings == null) {
						m_warnings = new ArrayList();
					}
					return m_warnings;
				}
			}
		
			public IList Infos {
				get {
					if(m_infos == null) {
						m_infos = new ArrayList();
					}
					return m_infos;
				}
			}

			public void CopyTo(Session session)
			{
				if(m_errors != null) {
					foreach(Exception expr in m_errors) {
						session.Errors.Add(expr);
					}
				}
			
				if(m_warnings != null) {
					foreach(Exception expr in m_warnings) {
						session.Warnings.Add(expr);
					}
				}

				if(m_infos != null) {
					foreach(Exception expr in m_infos) {
						session.Infos.Add(expr);
					}
				}
			}

			public void Dispose()
			{
				// Only the error and warning handlers and lists are cleaned here; the info list
				// and info handler are left for the collector to reclaim.
				cleanupErrorHandler();
				cleanupWarningHandler();
				cleanupErrors();
				cleanupWarnings();
				System.GC.SuppressFinalize(this);
			}

			private void cleanupWarnings()
			{
				if(m_warnings != null) {
					m_warnings.Clear();
					m_warnings = null;
				}
			}

			private void cleanupErrors()
			{
				if(m_errors != null) {
					m_errors.Clear();
					m_errors = null;
				}
			}

			private void cleanupInfoHandler()
			{
				if(m_InfoHandler != null) {
					foreach(ErrorEventHandler expr in m_InfoHandler.GetInvocationList()) {
						m_InfoHandler -= expr;
					}
					m_InfoHandler = null;
				}
			}

			private void cleanupWarningHandler()
			{
				if(m_WarningHandler != null) {
					foreach(ErrorEventHandler expr in m_WarningHandler.GetInvocationList()) {
						m_WarningHandler -= expr;
					}
					m_WarningHandler = null;
				}
			}

			private void cleanupErrorHandler()
			{
				if(m_ErrorHandler != null) {
					foreach(ErrorEventHandler expr in m_ErrorHandler.GetInvocationList()) {
						m_ErrorHandler -= expr;
					}
					m_ErrorHandler = null;
				}
			}
		}

		private class SessionList
		{
			/// <summary>
			/// Fixed id for the root session, opened once in the static constructor below.
			/// </summary>
			private static readonly Guid m_rootSessionId = new Guid("{603B4DAC-3519-41ea-8EDB-C0ACB494BF1E}");
			private static Guid m_currentSessionId;
			private static IList m_sessionList;
			private static Hashtable m_sessions = new Hashtable();

			public static Session CurrentSession
			{
				get {
					return getSession(m_currentSessionId);
				}
			}

			static SessionList()
			{
				m_sessionList = new ArrayList();
				openSession(m_rootSessionId);
			}

			public static void OpenSession()
			{
				openSession(Guid.NewGuid());
			}

			public static void CloseSession()
			{
				lock(typeof(SessionList)) {
					// The root session is opened by the static constructor and is never closed;
					// with only the root left this call does nothing.
					if(m_sessionList.Count == 1) {
						return;
					}
					Session currentSession = Logger.currentSession;
					m_sessions.Remove(m_currentSessionId);
					m_sessionList.RemoveAt(m_sessionList.Count - 1);
					// Closing pops the newest session and makes the one below it current before
					// copying, so the closed session's errors, warnings and infos land in its
					// parent rather than always in the root.
					m_currentSessionId = (Guid)m_sessionList[m_sessionList.Count - 1];
					// The copy must run before Dispose, because Dispose clears and nulls the error
					// and warning lists it would otherwise copy.
					currentSession.CopyTo(Logger.currentSession);
					currentSession.Dispose();
				}
			}

			private static void openSession(Guid sessionId)
			{
				lock(typeof(SessionList)) {
					m_sessions.Add(sessionId, new Session());
					m_sessionList.Add(sessionId);
					m_currentSessionId = sessionId;
				}
			}

			private static Session getSession(Guid sessionId)
			{
				// Session lookup locks the table itself while open and close lock the SessionList
				// type, so the two use different locks.
				lock(m_sessions) {
					return (Session)m_sessions[sessionId];
				}
			}
		}

		private static IList m_writers;

		private class EventProcessor
		{
			public static bool Process(ErrorEventHandler eventHandler, Exception ex, object userData)
			{
				if(eventHandler == null) {
					return false;
				}
				ErrorEventArgs args = new ErrorEventArgs(ex);
				// Each handler is invoked separately so one that throws does not stop the rest;
				// the first one to set Canceled ends the loop.
				foreach(ErrorEventHandler handler in eventHandler.GetInvocationList()) {
					try {
						// Invoke registered event handler
						handler(userData, args);
						// Executing is canceled. No more need continue it.
						if(args.Canceled) {
							return true;
						}
					} catch {
					}
				}
				return false;
			}

			public static void Register(IList eventList, Exception ex)
			{
				eventList.Add(ex);
			}

			public static void ProcessRegistered(ErrorEventHandler eventHandler, IList eventList, object userData)
			{
				foreach(Exception e in eventList) {
					// Processing stops at the first entry no handler cancels, and that exception
					// is rethrown; earlier entries stay registered until a Reset call.
					if(!Process(eventHandler, e, userData)) {
						throw e;
					}
				}
			}

			public static void ResetRegistred(IList eventlist)
			{
				eventlist.Clear();
			}
		}

		private class Utf8StringWriter : StringWriter
		{
			public override System.Text.Encoding Encoding {
				get { return System.Text.Encoding.UTF8; }
			}
		}
	}

		#endregion
	///////////////////////////////////////////////////////////////////////////
}
