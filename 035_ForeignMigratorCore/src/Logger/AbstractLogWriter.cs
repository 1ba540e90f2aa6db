/*
 * A base for named log writers: every WriteLog overload ends in the four-argument one, which hands
 * an entry to the subclass's physicalWrite only when enableWrite accepts it.
 */
using System;

namespace ForeignMigratorCore.Logger
{
    public abstract class AbstractLogWriter
    {
        private readonly string m_name;

        public string Name { get { return m_name; } }

        public AbstractLogWriter(string name)
        {
            m_name = name;
        }

        public void WriteLog(LogData logData)
        {
            WriteLog(logData.Level, logData.Date, logData.Message, logData.DetailMessage);
        }

        /// <summary>
        /// Stamps the entry with the local time of this call.
        /// </summary>
        public void WriteLog(LogLevel level, string message, string details)
        {
            WriteLog(level, DateTime.Now, message, details);
        }

        public void WriteLog(LogLevel level, DateTime dateTime, string message, string details)
        {
            if (enableWrite(level, dateTime, message, details))
                physicalWrite(level, dateTime, message, details);
        }

        /// <summary>
        /// A filter hook. This default accepts every entry, so a subclass overrides it to drop
        /// entries, for example by level.
        /// </summary>
        protected virtual bool enableWrite(LogLevel level, System.DateTime date, string message, string details)
        {
            return true;
        }

        protected abstract void physicalWrite(LogLevel level, System.DateTime date, string message, string details);
    }
}
