/*
 * Holds shared string constants for folders, separators and names, plus one helper that can write
 * an exception's text to the file log and then rethrow it.
 */
using ForeignMigratorCore.Logger;
using System;

namespace ForeignMigratorCore
{
    public static class Msc
    {
        public const string asterixConst = "*";
        public const string PMMTempFolder = "PMMtemp";
        public const string backupSubFolder = "migrator backup/";
        public const string newLineConst = "\n";
        public const string carriageReturnConst = "\r";
        public const string domainConst = "domain";
        public const string nameConst = "name";

        /// <summary>
        /// Handle exception with additional log data provided
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="throwFurther"></param>
        /// <param name="writeLog"></param>
        public static void HandleException(Exception ex, bool throwFurther, bool writeLog)
        {
            // When writeLog is set, the exception text is framed by dashed banner lines with CRLF
            // breaks and sent through FileLog.AddLog.
            if (writeLog)
            {
                string logText = "\r\n" + "-----------------------------Exception_handled--------------------------------" + "\r\n" +
                    ex.ToString() + "\r\n" +
                    "------------------------------------------------------------------------------";

                FileLog.AddLog(logText);
            }

            // Logging comes first, so with both flags set the entry is written before the
            // exception propagates.
            if (throwFurther)
            {
                throw ex;
            }
        }
    }
}
