using System;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace MailMsgMigrMng
{
    /// <summary>
    /// The mail migrator's log: the entries go to ForeignMigratorCore's Logger and its writers.
    /// </summary>
    public static class MailLogger
    {
        public static void Debug(string message) { Logger.Debug(message); }
        public static void Debug(string message, string details) { Logger.Debug(message, details); }
        public static void Info(string message) { Logger.Info(message); }
        public static void Info(string message, string details) { Logger.Info(message, details); }
        public static void Warning(string message) { Logger.Warning(message); }
        public static void Warning(string message, string details) { Logger.Warning(message, details); }
        public static void Error(string message) { Logger.Error(message); }
        public static void Error(string message, string details) { Logger.Error(message, details); }
        public static void Admin(string message) { Logger.Admin(message); }
        public static void Admin(string message, string details) { Logger.Admin(message, details); }

        /// <summary>
        /// Writes the exception to the technical log when writeLog is set, then rethrows it when
        /// throwFurther is set.
        /// </summary>
        public static void HandleException(Exception e, bool throwFurther, bool writeLog)
        {
            Msc.HandleException(e, throwFurther, writeLog);
        }

        /// <summary>
        /// An error that the caller expects and gets over: only the debug log keeps it.
        /// </summary>
        public static void IgnoreError(Exception e)
        {
            Logger.Debug("Exception ignored: " + e.Message, e.ToString());
        }

        /// <summary>
        /// Keeps the error in the current session, for the program to report at the end of the
        /// account (Logger.ProcessRegisteredErrors).
        /// </summary>
        public static void RegisterError(Exception e)
        {
            Logger.RegisterError(e);
        }
    }
}
