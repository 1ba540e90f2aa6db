/*
 * Writes log entries as single text lines appended to a file, opening and closing the file for
 * every entry. The constructor records the path and the current process id and creates a missing
 * directory. physicalWrite formats the entry with createMessage and writes it through a writer
 * obtained from GetWriter. The three subclasses differ only in which levels their enableWrite
 * accepts, and the admin writer also uses its own line format.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Threading;



namespace ForeignMigratorCore.Logger
{
	public abstract class FileLogWriter: AbstractLogWriter
	{
		private const int BUSY_RETRY_COUNT = 5;

		private string m_fileName;
        private string m_processId;

		public FileLogWriter(string name, string fileName): base(name)
		{
			m_fileName = fileName;
            // Captured once, so every line written by this instance carries the id of the process
            // that created it, which tells processes apart when several write to the same file.
            m_processId = Process.GetCurrentProcess().Id.ToString();

            if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                FileUtils.CreateDirectory(Path.GetDirectoryName(fileName));
		}

        public string LogPath
        {
            get { return m_fileName; }
        }

		private StreamWriter GetWriter()
		{
            string fileName = m_fileName;
            // Opening fails with IOException while another writer holds the file for writing. Up
            // to five attempts are made, 15 ms apart.
            for (int i = 0; i < BUSY_RETRY_COUNT; i++)
                try
                {
                    if (!File.Exists(fileName))
                    {
                        File.Create(fileName).Close();
                        var fi = new FileInfo(fileName);
                        // A freshly created empty file gets its creation time aligned with its
                        // last write time.
                        fi.CreationTime = fi.LastWriteTime;
                    }
                    // FileShare.Read lets others read the log while it is open, but not write to
                    // it.
                    var s = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                    return new StreamWriter(s);
                }
                catch (IOException) // retrying
                {
                    Thread.Sleep(15);
                    continue;
                }
            // After five failed attempts the entry goes to StreamWriter.Null and is dropped
            // without an error.
            return StreamWriter.Null;
		}

		protected virtual string createMessage(LogLevel level, DateTime date, string message, string details)
		{
            // Produces "[timestamp|pid] Level: message", with the timestamp given to milliseconds
            // in the invariant culture. For Info, "done" and process 42 the line is
            // "[<timestamp>|42] Info: done".
            string data = string.Format("[{1}|{3}] {0}: {2}",
                level.ToString(),
                date.ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo),
                message, m_processId);

			// Details are appended in parentheses, and newlines in both parts become spaces so the
			// entry stays on one line. Without details the message is written as given.
			if (details != null && details != string.Empty)
				data = string.Format("{0} ( {1} )", data.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
			return data;
		}

		protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
		{
			message = createMessage(level, date, message, details);
			using (StreamWriter writer = GetWriter())
			{
				writer.WriteLine(message);
				writer.Flush();
			}
		}
	}

	#region TraceFileLogWriter
	public class TraceFileLogWriter : FileLogWriter
	{
		/// <summary>
		/// Creates new TraceFileLogWriter instance.
		/// </summary>
		/// <param name="name">LogWriter name</param>
		/// <param name="fileName">File name</param>
		public TraceFileLogWriter(string name, string fileName): base(name, fileName) {}

		protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			// Every level except Admin goes to the trace file.
			return level != LogLevel.Admin;
		}
	}
	#endregion

	#region CustomFileLogWriter
	public class CustomFileLogWriter: FileLogWriter
	{
		/// <summary>
		/// Creates new CustomFileLogWriter instance.
		/// </summary>
		/// <param name="name">LogWriter name</param>
		/// <param name="fileName">File name</param>
		public CustomFileLogWriter(string name, string fileName): base(name, fileName) {}
	}
	#endregion

	#region AdminFileLogWriter
	public class AdminFileLogWriter : FileLogWriter
	{
		/// <summary>
		/// Creates new AdminFileLogWriter instance.
		/// </summary>
		/// <param name="name">LogWriter name</param>
		/// <param name="fileName">File name</param>
		public AdminFileLogWriter(string name, string fileName): base(name, fileName) {}

		protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			// The admin file takes only Admin entries, the reverse of the trace writer.
			return level == LogLevel.Admin;
		}

		protected override string createMessage(LogLevel level, DateTime date, string message, string details)
		{
			// Admin lines use the invariant general date pattern and leave out the level and the
			// process id.
			string m = string.Format("{0} : {1}", date.ToString("G", DateTimeFormatInfo.InvariantInfo), message);
            if (details != null && details != string.Empty)
                m = string.Format("{0} ( {1} )", m.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
			return m;
		}
	}
	#endregion
}
