using ForeignMigratorCore.Logger;
using System.IO;

namespace ForeignMigratorCore
{
    public static class FileLog
    {
        /// <summary>
        /// Shared writer for every call below. LogEngine.Init and Close take it by ref, so they may
        /// replace it. It stays null until InitLog runs.
        /// </summary>
        private static TextWriter m_textWriter = null;

        public static void InitLog(string path, MigrLogType logType)
        {
            LogEngine.Init(ref m_textWriter, path, logType);
        }

        public static void CloseLog()
        {
            LogEngine.Close(ref m_textWriter);
        }

        /// <summary>
        /// Add occurred event
        /// </summary>
        /// <param name="logMsg">Event in string form</param>
        public static void AddRawLog(string logMsg)
        {
            // AddRawLog and AddLog both pass the message unchanged at Information level, so they
            // behave the same.
            LogEngine.Add(LogLevel.Information, m_textWriter, logMsg);
        }

        /// <summary>
        /// Add ocurred event.
        /// </summary>
        /// <param name="logMsg">Event in string form</param>
        public static void AddLog(string logMsg)
        {
            LogEngine.Add(LogLevel.Information, m_textWriter, logMsg);
        }

        /// <summary>
        /// Add ocurred event.
        /// </summary>
        /// <param name="logMsg">Event in string form</param>
        /// <param name="args">Format arguments</param>
        public static void AddFormattedEntry(string logMsg, params object[] args)
        {
            // Arguments go to LogEngine together with the message for formatting. AddLog passes
            // none.
            LogEngine.Add(LogLevel.Information, m_textWriter, logMsg, args);
        }

        /// <summary>
        /// Add first kind of separator line.
        /// </summary>
        public static void AddSeparationLine1()
        {
            // Separator lines go at Debug level, while entries go at Information level.
            LogEngine.AddSeparationLine1(LogLevel.Debug, m_textWriter);
        }

        /// <summary>
        /// Add second kind of separator line.
        /// </summary>
        public static void AddSeparationLine2()
        {
            LogEngine.AddSeparationLine2(LogLevel.Debug, m_textWriter);
        }

        /// <summary>
        /// Extract log text.
        /// </summary>
        /// <returns>String cotaining log</returns>
        [System.Obsolete("Method always return String.Empty. Use MemoryLogWriter.SelectAll()", true)]
        public static string ExtractLogText()
        {
            // Marked obsolete with error set to true, so any call to this method fails to compile.
            return LogEngine.ExtractText(m_textWriter);
        }
    }
}
