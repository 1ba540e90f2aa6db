using ForeignMigratorCore.Logger;
using System;
using System.IO;
using System.Globalization;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Writes FileLog's entries to its text writer. Before FileLog.InitLog (or after CloseLog)
    /// there is none, and the entries go to the Logger's writers instead.
    /// </summary>
    public static class LogEngine
    {
        public static void Init(ref TextWriter writer, string path, MigrLogType logType)
        {
            Close(ref writer);
            if (logType == MigrLogType.MemoryLog)
                writer = new StringWriter();
            else
                writer = new StreamWriter(path, logType == MigrLogType.AppendToLog) { AutoFlush = true };
        }

        public static void Close(ref TextWriter writer)
        {
            if (writer != null)
                writer.Close();
            writer = null;
        }

        public static void Add(LogLevel level, TextWriter writer, string message, params object[] args)
        {
            if (args != null && args.Length > 0)
                message = string.Format(message, args);
            if (writer == null)
                Logger.Logger.Log(level, message, null);
            else
                writer.WriteLine("[{0}] {1}: {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo), level, message);
        }

        public static void AddSeparationLine1(LogLevel level, TextWriter writer)
        {
            Add(level, writer, new string('=', 78));
        }

        public static void AddSeparationLine2(LogLevel level, TextWriter writer)
        {
            Add(level, writer, new string('-', 78));
        }

        /// <summary>
        /// The text stays in the writer; see MemoryLogWriter.
        /// </summary>
        public static string ExtractText(TextWriter writer)
        {
            return string.Empty;
        }
    }
}
