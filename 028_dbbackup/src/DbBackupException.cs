/*
 * Pairs an exception message with a numeric return code so that a handler can tell kinds of
 * failure apart by reading RetCode.
 */
using System;
using System.Runtime.Serialization;

namespace dbbackup
{
    class DbBackupException : Exception
    {
        /// <summary>
        /// Command-line errors use 10. The database codes sit in the 20s: backup 21, restore 22,
        /// copy 23. Anything else uses 100.
        /// </summary>
        public const int CMD_LINE_ERROR = 10;
        public const int DB_BACKUP_ERROR = 21;
        public const int DB_RESTORE_ERROR = 22;
        public const int DB_COPY_ERROR = 23;
        public const int OTHER_ERROR = 100;

        int m_retCode;

        public DbBackupException(int retCode) : base()
        {
            m_retCode = retCode;
        }

        public DbBackupException(int retCode, string message) : base(message)
        {
            m_retCode = retCode;
        }

        public DbBackupException(int retCode, string message, Exception innerException) : base(message, innerException)
        {
            m_retCode = retCode;
        }

        /// <summary>
        /// Reads the code back from the serialized entry named RetCode instead of taking it as a
        /// parameter.
        /// </summary>
        public DbBackupException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            m_retCode = info.GetInt32("RetCode");
        }

        public int RetCode
        {
            get { return m_retCode; }
        }
    }
}
