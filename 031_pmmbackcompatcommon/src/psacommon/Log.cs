/*
 * Writes log messages to the Windows event log and writes console output as UTF-8 bytes. Event
 * sources are registered under a custom log by CreateZalnotorEventSource, which both WriteEntry
 * overloads call on every write. The Write overloads route each message by LogType to the event
 * log, the console, or both, and swallow any failure. Write uses the lazily created, shared
 * AppEventLog instance, and the Result and ConsoleWriteUT8 helpers format text before handing it
 * on.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace psacommon
{
	public class Log
	{

		/// <summary>
		/// Cap in characters on text sent to the event log; console output is never cut.
		/// </summary>
		protected const int maxMessageSize = 8000;

		// Name of both pleks log
		public const string ZALNOTOR_LOG_NAME = "Zalnotor";

		// Create event source with name name
		// If event source with such name is already exist in the Application log of this computer - return new name
		// otherwise - return name
		// e.g.
		//		We are try to install awstats tool. But event source with name awstats is already exist.
		//		in this case will be created event source with name "Zalnotor: awstats" write result and return.
		public static string CreateZalnotorEventSource(string name)
		{
			using (Mutex mutex = new Mutex(true, "{F485C63C-FF60-4c1a-A4BF-A3958C9F3D32}"))
			{
				// A name already registered under another log, such as the custom log itself, is
				// returned unchanged.
				string retSource = name;
				// If source exists under the Application log - create copy under "Zalnotor" with name "Zalnotor: "+name
				if (EventLog.SourceExists(name) &&  EventLog.LogNameFromSourceName(name, ".") == "Application")
				{
					retSource = "Zalnotor: " + name;
				}

				// Checked again because the prefixed name may already have been registered by an
				// earlier call; a name found nowhere is registered under the custom log as given.
				if (!EventLog.SourceExists(retSource))
				{
					EventLog.CreateEventSource(retSource, ZALNOTOR_LOG_NAME);
				}

				return retSource;
			}
		}

		// Write log to SERVER's and THIS SOFTWARE's log system
		public static void WriteEntry(string message, EventLogEntryType type)
		{
			// Exceptions from source registration or writing are discarded, so logging never fails
			// the caller.
			try{WriteEntry(AppDomain.CurrentDomain.FriendlyName, message, type);}catch{}
		}
		// Write log to SERVER's and OTHER SOFTWARE's log system
		public static void WriteEntry(string source, string message, EventLogEntryType type)
		{
			try{EventLog.WriteEntry(CreateZalnotorEventSource(source), message, type);}catch{}
		}


		public static bool OutToConsole
		{
			get{return m_outToConsole;}
			set { m_outToConsole = value;}
		}


		public static EventLog AppEventLog
		{
			get
			{
				// Built on first access and then reused; nothing locks this check.
				if( m_eventLog == null )
				{
					string appName = AppDomain.CurrentDomain.FriendlyName;

					CreateZalnotorEventSource(appName);

					m_eventLog = new EventLog();
					m_eventLog.Source = appName;
				}
				return m_eventLog;
			}
		}


		public static void Write(LogType logType, string str)
		{
			try
			{
				string line = str;
				// Truncation applies only to the event log copy; the Error and Result cases still
				// print the full str to the console.
				if(line.Length > maxMessageSize)
				{
					line = line.Substring(0, maxMessageSize);
				}

				// Info goes to the event log only in debug mode, and Warning always goes there.
				// Error goes there too and also prints when OutToConsole is set. Result always
				// prints and reaches the event log only in debug mode. A null str throws at
				// Length, is caught, and nothing is written.
				switch(logType)
				{
					case LogType.Info:
						if(PSAConfig.DebugMode)
						{
							AppEventLog.WriteEntry( line, EventLogEntryType.Information );
						}
						break;

					case LogType.Warning:
						AppEventLog.WriteEntry( line, EventLogEntryType.Warning );
						break;

					case LogType.Error:
						if(OutToConsole)
						{
							ConsoleWriteUT8Line(str);
						}
						AppEventLog.WriteEntry( line, EventLogEntryType.Error );
						break;

					case LogType.Result:
						ConsoleWriteUT8Line(str);
						if(PSAConfig.DebugMode)
						{
							// The prefix can push the entry to 8008 characters, past
							// maxMessageSize.
							AppEventLog.WriteEntry( "Result: "+line, EventLogEntryType.Information );
						}
						break;
				}
			}
			catch
			{
			}
		}
		public static void Write(LogType logType, Exception ex)
		{
			try
			{
				// The event log receives ToString, with type and stack trace, while the console
				// shows only messages.
				string line = ex.ToString();
				if(line.Length > maxMessageSize)
				{
					line = line.Substring(0, maxMessageSize);
				}

				switch(logType)
				{
					case LogType.Info:
						if(PSAConfig.DebugMode)
						{
							AppEventLog.WriteEntry( line, EventLogEntryType.Information );
						}
						break;

					case LogType.Warning:
						AppEventLog.WriteEntry( line, EventLogEntryType.Warning );
						break;

					case LogType.Error:
						if(OutToConsole)
						{
							ConsoleWriteUT8Line(ex.Message);
							// Each inner exception prints on its own tab-indented line, so an
							// exception with one inner exception prints two lines.
							for(Exception e=ex.InnerException;e!=null;e=e.InnerException)
								ConsoleWriteUT8Line("\t{0}",e.Message);
						}
						AppEventLog.WriteEntry( line, EventLogEntryType.Error );
						break;

					case LogType.Result:
						ConsoleWriteUT8Line(ex.Message);
						for(Exception e=ex.InnerException;e!=null;e=e.InnerException)
							ConsoleWriteUT8Line("\t{0}",e.Message);
						if(PSAConfig.DebugMode)
						{
							AppEventLog.WriteEntry( "Result: "+line, EventLogEntryType.Information );
						}
						break;
				}
			}
			catch
			{
			}
		}


		public static void Result(string str)
		{
			Write(LogType.Result, str);
		}
		public static void Result(string format, object arg0)
		{
			// string.Format runs before Write's try block, so a bad format string throws to the
			// caller.
			Result(string.Format(format,arg0));
		}
		public static void Result(string format, object arg0, object arg1)
		{
			Result(string.Format(format,arg0,arg1));
		}
		public static void Result(string format, object arg0, object arg1, object arg2)
		{
			Result(string.Format(format,arg0,arg1,arg2));
		}
		public static void Result(string format, params object[] arg)
		{
			Result(string.Format(format,arg));
		}



		public static void ConsoleWriteUT8(string str)
		{
			try
			{
				// The default encoder writes no byte-order mark. The bytes go straight to the
				// standard output stream, ignoring Console.Out's encoding, and the stream is
				// opened and closed on each call.
				UTF8Encoding utf8 = new UTF8Encoding();
				byte[] bytes = utf8.GetBytes(str);
				using (Stream stream = Console.OpenStandardOutput())
				{
					stream.Write( bytes, 0, bytes.Length );
				}
			}
			catch
			{
			}
		}
		public static void ConsoleWriteUT8(string format, object arg0)
		{
			ConsoleWriteUT8(string.Format(format,arg0));
		}
		public static void ConsoleWriteUT8(string format, object arg0, object arg1)
		{
			ConsoleWriteUT8(string.Format(format,arg0,arg1));
		}
		public static void ConsoleWriteUT8(string format, object arg0, object arg1, object arg2)
		{
			ConsoleWriteUT8(string.Format(format,arg0,arg1,arg2));
		}
		public static void ConsoleWriteUT8(string format, params object[] arg)
		{
			ConsoleWriteUT8(string.Format(format,arg));
		}


		public static void ConsoleWriteUT8Line(string str)
		{
			// Appends Console.Out's line terminator before encoding, so the line ending matches
			// the platform's.
			ConsoleWriteUT8(str + Console.Out.NewLine);
		}

		public static void ConsoleWriteUT8Line(string format, object arg0)
		{
			ConsoleWriteUT8Line(string.Format(format,arg0));
		}
		public static void ConsoleWriteUT8Line(string format, object arg0, object arg1)
		{
			ConsoleWriteUT8Line(string.Format(format,arg0,arg1));
		}
		public static void ConsoleWriteUT8Line(string format, object arg0, object arg1, object arg2)
		{
			ConsoleWriteUT8Line(string.Format(format,arg0,arg1,arg2));
		}
		public static void ConsoleWriteUT8Line(string format, params object[] arg)
		{
			ConsoleWriteUT8Line(string.Format(format,arg));
		}

		public Log()
		{
		}
		/// <summary>
		/// Console output for errors is on until a caller turns it off.
		/// </summary>
		protected static bool	m_outToConsole = true;
		protected static EventLog	m_eventLog = null;
	}
}
