/*
 * Passes non-Debug log entries to the console progress output in Utils. Each level goes to its
 * matching report call, and Info and Trace both become steps.
 */
using System;

using ForeignMigratorCore.Logger;
using ixvarel;

namespace PsaMailBackupRestoreCommon
{
    public class ProgressLogger : AbstractLogWriter
    {
        public ProgressLogger(string name) : base(name)
        {          
        }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return level != LogLevel.Debug;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {          
            // Any other non-Debug level gets past enableWrite but produces no output here.
            if (level == LogLevel.Error)
                Utils.ReportError(message, details);
            else if (level == LogLevel.Warning)
                Utils.ReportWarning(message, details);
            else if (level == LogLevel.Info || level == LogLevel.Trace)
                Utils.ReportStep(message, details);              
        }
    }
}
