/*
 * Defines the exception for bad command-line input. Each normal constructor fixes the code to
 * CMD_LINE_ERROR (10), so callers never pass it and RetCode always reads 10.
 */
using System.Runtime.Serialization;

namespace dbbackup
{
    class CommandLineException : DbBackupException
    {
        public CommandLineException() : base(CMD_LINE_ERROR)
        {
        }

        public CommandLineException(string message) : base(CMD_LINE_ERROR, message)
        {
        }

        public CommandLineException(string message, System.Exception innerException) : base(CMD_LINE_ERROR, message, innerException)
        {
        }

        /// <summary>
        /// On deserialization, the code comes from the stored RetCode entry in the base class
        /// instead of being fixed to CMD_LINE_ERROR.
        /// </summary>
        public CommandLineException(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
