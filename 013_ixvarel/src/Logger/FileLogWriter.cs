/*
 * Writes formatted log lines to a text file or to the console. FileLogWriter and ConsoleLogWriter
 * map each level to a numeric verbosity through IsVerbose. TraceFileLogWriter instead keeps
 * everything except Admin, and AdminFileLogWriter keeps only Admin. The file writers build each
 * line with createMessage and reopen the file in append mode for every entry, so no handle is held
 * between writes and several writers or processes can share one file.
 */
using System;
using System.IO;

namespace ixvarel.Logger
{
    public class FileLogWriter : AbstractLogWriter
    {
        private string m_fileName;
        string m_processId;
        /// <summary>
        /// The default of int.MaxValue lets every level through; the three-argument constructor
        /// replaces it.
        /// </summary>
        private int m_verboseLevel = int.MaxValue;

        public FileLogWriter(string name, string fileName)
            : base(name)
        {
            m_fileName = fileName;
            // The process id is captured once and stamped into every file line, so lines from
            // different processes sharing a file can be told apart.
            m_processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            if (!Directory.Exists(Path.GetDirectoryName(fileName)))
            {
                FileUtils.CreateDirectory(Path.GetDirectoryName(fileName));
            }
        }

        /// <summary>
        /// Writes the entries up to the verbose level: 0 errors, 1 warnings, 2 info and admin,
        /// 3 debug, 4 trace.
        /// </summary>
        public FileLogWriter(string name, string fileName, int verboseLevel)
            : this(name, fileName)
        {
            m_verboseLevel = verboseLevel;
        }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return IsVerbose(level, m_verboseLevel);
        }

        /// <summary>
        /// Example with verboseLevel 2: Error needs 0 and Warning needs 1, so both pass, as do
        /// Admin and any other level reaching the default branch. Debug needs 3 and Trace needs 4,
        /// so both are dropped. A negative level drops everything.
        /// </summary>
        internal static bool IsVerbose(LogLevel level, int verboseLevel)
        {
            switch (level)
            {
                case LogLevel.Error: return verboseLevel >= 0;
                case LogLevel.Warning: return verboseLevel >= 1;
                case LogLevel.Debug: return verboseLevel >= 3;
                case LogLevel.Trace: return verboseLevel >= 4;
                default: return verboseLevel >= 2;
            }
        }

        public string LogPath
        {
            get { return m_fileName; }
        }

        /// <summary>
        /// Tries up to five times, sleeping 15 ms after each IOException such as a sharing clash.
        /// After that it returns StreamWriter.Null, which silently discards the line. Other
        /// exception types are not caught and reach the caller.
        /// </summary>
        private StreamWriter GetWriter()
        {
            string fileName = m_fileName;
            StreamWriter writer;
            for(int i=0; i<5; i++)
            {
                try
                {
                    if (!File.Exists(fileName))
                    {
                        // A new file is created and closed first, so that its creation time can be
                        // aligned with its last write time before appending.
                        File.Create(fileName).Close();
                        FileInfo fileInfo = new FileInfo(fileName);
                        fileInfo.CreationTime = fileInfo.LastWriteTime;
                    }
                    // FileShare.ReadWrite lets other writers and readers keep the file open while
                    // this entry is appended.
                    FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    writer = new StreamWriter(fs);
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(15);
                    continue;
                }
                return writer;
            }
            return StreamWriter.Null;
        }

        /// <summary>
        /// Produces a line such as [timestamp|4242] Warning: disk low ( retry later ), with an
        /// invariant millisecond timestamp and the process id. Newlines become spaces only when
        /// details are non-empty; a message without details keeps its line breaks.
        /// </summary>
        protected virtual string createMessage(LogLevel level, DateTime date, string message, string details)
        {
            string result = String.Format("[{1}|{3}] {0}: {2}",
                    level.ToString(), date.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.DateTimeFormatInfo.InvariantInfo), message, m_processId);
            if ((details != null) && (details != String.Empty))
                result = String.Format("{0} ( {1} )", result.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
            return result;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            message = createMessage(level, date, message, details);
            using (StreamWriter sw = GetWriter())
            {
                sw.WriteLine(message);
                sw.Flush();
            }
        }
    }

    public class TraceFileLogWriter : FileLogWriter
    {
        public TraceFileLogWriter(string name, string fileName)
            : base(name, fileName)
        {
        }

        /// <summary>
        /// Takes every level except Admin, regardless of the verbosity field.
        /// </summary>
        protected override bool enableWrite(LogLevel level, System.DateTime date, string message, string details)
        {
            return (level != LogLevel.Admin);
        }
    }

    public class AdminFileLogWriter : FileLogWriter
    {
        public AdminFileLogWriter(string name, string fileName)
            : base(name, fileName)
        {
        }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return (level == LogLevel.Admin);
        }

        /// <summary>
        /// Admin lines drop the level and the process id. They use the invariant general date
        /// pattern G, then a spaced colon and the message.
        /// </summary>
        protected override string createMessage(LogLevel level, DateTime date, string message, string details)
        {
            string result = String.Format("{0} : {1}",
                    date.ToString("G", System.Globalization.DateTimeFormatInfo.InvariantInfo), message);
            if ((details != null) && (details != String.Empty))
                result = String.Format("{0} ( {1} )", result.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
            return result;
        }
    }

    public class CustomFileLogWriter : FileLogWriter
    {
        public CustomFileLogWriter(string name, string fileName, int verboseLevel)
            : base(name, fileName, verboseLevel)
        {
        }
    }

    /// <summary>
    /// Writes the entries up to the verbose level (see FileLogWriter) to standard output.
    /// </summary>
    public class ConsoleLogWriter : AbstractLogWriter
    {
        private int m_verboseLevel;

        public ConsoleLogWriter(string name, int verboseLevel)
            : base(name)
        {
            m_verboseLevel = verboseLevel;
        }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return FileLogWriter.IsVerbose(level, m_verboseLevel);
        }

        /// <summary>
        /// Unlike the file writers, console output has no timestamp and keeps its newlines. It
        /// prints the level, a colon and the message, with any details in parentheses.
        /// </summary>
        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            if ((details != null) && (details != String.Empty))
                message = String.Format("{0} ( {1} )", message, details);
            Console.WriteLine("{0}: {1}", level, message);
        }
    }
}
