/*
 * Writes messages to the Windows event log and to the console, routed by LogType. Event sources
 * are registered under a custom log, and a machine-wide mutex makes sure only one process at a
 * time checks and creates a source. Every public write path catches all exceptions, so a logging
 * failure never reaches the caller. Console output is encoded as UTF-8 bytes and written straight
 * to the standard output stream. Whether Info entries are written depends on PSAConfig.DebugMode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace psacommon
{
	public class Log
	{
		protected static bool m_outToConsole = true;
		protected static EventLog m_eventLog = null;
		/// <summary>
		/// Event log entries are cut to this many characters, but console output in the string
		/// overload is not. For example, a 10,000-character error reaches the log as its first
		/// 8,000 characters and reaches the console in full.
		/// </summary>
		protected const int maxMessageSize = 8000;
		protected static object locker = new object();

		public const string ZALNOTOR_LOG_NAME = "Zalnotor";

		/// <param name="name">Source name</param>
		public static string CreateZalnotorEventSource(string name)
		{
			// The named mutex in the Global namespace serializes source lookup and creation across
			// all processes and sessions. WaitOne has no timeout, so a caller waits as long as
			// another holder keeps it.
			using( Mutex m = new Mutex(false,@"Global\{F485C63C-FF60-4c1a-A4BF-A3958C9F3D32}") )
			{
				m.WaitOne();
				try
				{
					string sourceName = name;
					// A name already registered under the Application log is replaced by "Zalnotor: "
					// plus the name, so entries go to the Zalnotor log. For example, "setup" becomes
					// "Zalnotor: setup". Callers must use the returned name.
					if( EventLog.SourceExists(name) 
						&&
						EventLog.LogNameFromSourceName(name,".") == "Application" )
					{
						sourceName="Zalnotor: "+name;
					}

					// This checks the name after any renaming, so a source is created under
					// ZALNOTOR_LOG_NAME only when neither the original nor the prefixed name
					// already exists there.
					if(!EventLog.SourceExists(sourceName) )
					{
						EventLog.CreateEventSource(sourceName,ZALNOTOR_LOG_NAME);
					}
					return sourceName;
				}
				finally
				{
					m.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// Uses the current AppDomain's friendly name as the source. A failure anywhere, including
		/// source registration, is silently dropped.
		/// </summary>
		public static void WriteEntry(string message, EventLogEntryType type)
		{
			try
			{
				WriteEntry(AppDomain.CurrentDomain.FriendlyName,message,type);
			}
			catch
			{
			}
		}
		public static void WriteEntry(string source, string message, EventLogEntryType type)
		{
			try
			{
				EventLog.WriteEntry(CreateZalnotorEventSource(source),message,type);
			}
			catch
			{
			}
		}
		/// <summary>
		/// if this property is set true all log information 
		/// writes into console  
		/// </summary>
		public static bool OutToConsole
		{
			set{m_outToConsole=value;}
			get{return m_outToConsole;}
		}

		public static EventLog AppEventLog
		{
			get
			{
				// The EventLog is created on first use and cached in the static field. Later calls
				// skip source registration.
				if(m_eventLog==null)
				{
					string appName = AppDomain.CurrentDomain.FriendlyName;
					CreateZalnotorEventSource(appName);
					m_eventLog = new EventLog();
					m_eventLog.Source = appName;
				}
				return m_eventLog;
			}
		}
		/// <summary>
		/// Info goes to the event log only in debug mode. Warning goes only to the event log. Error
		/// goes to the console when OutToConsole is set, and always to the log. Result always goes
		/// to the console, and goes to the log with a "Result: " prefix only in debug mode.
		/// </summary>
		public static void Write(LogType logType, string str)
		{
			try
			{
				string logStr = str;
				if(logStr.Length>maxMessageSize)
					logStr = str.Substring(0,maxMessageSize);

				switch(logType)
				{
					case LogType.Info:
						if(PSAConfig.DebugMode)
						{
							AppEventLog.WriteEntry(logStr,EventLogEntryType.Information);
						}
						break;
					case LogType.Warning:
						AppEventLog.WriteEntry(logStr,EventLogEntryType.Warning);
						break;
					case LogType.Error:
						if(OutToConsole)
						{
							// Output to console thrown error
							ConsoleWriteUT8Line(str);
						}
						AppEventLog.WriteEntry(logStr,EventLogEntryType.Error);
						break;
					case LogType.Result:
						ConsoleWriteUT8Line(str);
						if(PSAConfig.DebugMode)
						{
							AppEventLog.WriteEntry("Result: "+logStr,EventLogEntryType.Information);
						}
						break;
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Works like the string overload, but the console gets Message plus each inner exception's
		/// message on its own tab-indented line, while the event log gets the full ToString text.
		/// For example, an exception "A" wrapping "B" prints "A" and then "\tB".
		/// </summary>
		public static void Write(LogType logType, Exception ex)
		{
			try
			{
				string str = ex.ToString();
				if(str.Length>maxMessageSize)
					str = str.Substring(0,maxMessageSize);

				switch(logType)
				{
					case LogType.Info:
						if(PSAConfig.DebugMode)
						{
							AppEventLog.WriteEntry(str,EventLogEntryType.Information);
						}
						break;
					case LogType.Warning:
						AppEventLog.WriteEntry(str,EventLogEntryType.Warning);
						break;
					case LogType.Error:
						if(OutToConsole)
						{
							// Output to console thrown error
							ConsoleWriteUT8Line(ex.Message);
							for( Exception e=ex.InnerException; e!=null; e=e.InnerException )
							{
								ConsoleWriteUT8Line("\t{0}",e.Message);
							}
						}
						AppEventLog.WriteEntry(str,EventLogEntryType.Error);
						break;
					case LogType.Result:
						ConsoleWriteUT8Line(ex.Message);
						for( Exception e=ex.InnerException; e!=null; e=e.InnerException )
						{
							ConsoleWriteUT8Line("\t{0}",e.Message);
						}
						if(PSAConfig.DebugMode)
						{
							AppEventLog.WriteEntry("Result: "+str,EventLogEntryType.Information);
						}
						break;
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Result messages always reach the console whatever OutToConsole is set to.
		/// </summary>
		public static void Result(string str)
		{
			Write(LogType.Result,str);
		}

		public static void Result(string format, object arg0)
		{
			Result(string.Format(format,arg0));
		}

		public static void Result(string format, object arg0, object arg1)
		{
			Result(string.Format(format,arg0, arg1));
		}

		public static void Result(string format, object arg0, object arg1, object arg2)
		{
			Result(string.Format(format,arg0,arg1,arg2));
		}

		public static void Result(string format, params object[] arg)
		{
			Result(string.Format(format,arg));
		}

		/// <summary>
		/// Bypasses Console.Out and its encoding by writing UTF-8 bytes directly to a standard
		/// output stream that is opened and disposed on each call. GetBytes adds no byte-order
		/// mark, and any failure is swallowed.
		/// </summary>
		public static void ConsoleWriteUT8(string str)
		{
			try
			{
				UTF8Encoding utfEncoding = new UTF8Encoding();
				byte[] outBytes = utfEncoding.GetBytes(str);
				using (Stream stdout = Console.OpenStandardOutput())
				{
					stdout.Write(outBytes, 0, outBytes.Length);
				}
			}
			catch
			{}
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

		/// <summary>
		/// Appends Console.Out.NewLine, so line endings follow the console writer's setting.
		/// </summary>
		public static void ConsoleWriteUT8Line(string str)
		{
			ConsoleWriteUT8(str+Console.Out.NewLine);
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
	}
}
