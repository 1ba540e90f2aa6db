/*
 * Holds one log entry (level, time, message, details), fixed by the constructor and read through
 * getter-only properties; ToString joins them into one line.
 */
using System;

namespace ForeignMigratorCore.Logger
{
    [Serializable()]
    public class LogData
    {
        private LogLevel m_level;
        private DateTime m_date;
        private string m_message;
        private string m_details;

		public LogLevel Level
        {
            get { return m_level; }
        }

        public string Message
        {
            get { return m_message; }
        }

        public string DetailMessage
        {
            get { return m_details; }
        }

        public DateTime Date
        {
            get { return m_date; }
        }

        public LogData(LogLevel level, string message, string details, System.DateTime date)
        {
            m_level = level;
            m_message = message;
            m_details = details;
            m_date = date;
        }
		
		public override string ToString()
        {
            // The "F" pattern writes the full date and long time in the current culture; a null
            // message or details prints as empty.
            return String.Format("Date: {0}; Level: {1}; Message: {2}; Details: {3}", 
			    m_date.ToString("F"), m_level.ToString(), m_message, m_details);
        }
        
    }
}
