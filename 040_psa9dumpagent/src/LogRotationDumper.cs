/*
 * Reads one log_rotation row by id and maps it onto a schema LogRotation object, filling either a
 * time-based period or a maximum size depending on period_type. Returns null when the id is empty
 * or no row matches.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class LogRotationDumper : Dumper
        {
            public LogRotationDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }


            /// <summary>
            /// Returns null for a null or empty id and for an id with no row, so callers have to
            /// handle null.
            /// </summary>
            public LogRotation getLogRotation(string logRotationId)
            {
                if (string.IsNullOrEmpty(logRotationId))
                {
                    return null;
                }

                using (PSASQLRecordSet recordSet = Db.query("SELECT * FROM log_rotation WHERE id = ?", logRotationId))
                {
                    if (!recordSet.next())
                    {
                        return null;
                    }

                    LogRotation logRotation = new LogRotation();
                    logRotation.compress = new CBoolean(recordSet["compress_enable"], false);
                    // Email stays null when the column is empty.
                    if (!string.IsNullOrEmpty(recordSet["email"]))
                    {
                        logRotation.email = new CEmail(recordSet["email"]);
                    }
                    logRotation.enabled = new CBoolean(recordSet["turned_on"], false);
                    logRotation.maxNumberOfLogfiles = recordSet["max_number_of_logfiles"];
                    // An empty count is replaced by "0", so the field is never left empty.
                    if (string.IsNullOrEmpty(logRotation.maxNumberOfLogfiles))
                    {
                        logRotation.maxNumberOfLogfiles = 0.ToString();
                    }
                    // Compared case-insensitively; any other period_type, including empty, is
                    // treated as size-based.
                    if (string.Compare(recordSet["period_type"], "by_time", true) == 0)
                    {
                        logRotation.logrotationPeriod = new LogrotationPeriod();
                        try
                        {
                            // A period value that cannot be parsed is logged at debug level and
                            // replaced by Weekly, so a bad row still yields a log rotation.
                            logRotation.logrotationPeriod.period = LogrotationPeriodTypeEntity.Parse(recordSet["period"], true);
                        }
                        catch (Exception e)
                        {
                            DumpEnv.addDebug(e.ToString());
                            logRotation.logrotationPeriod.period = new LogrotationPeriodTypeEntity(LogrotationPeriodType.Weekly);
                        }
                    }
                    else
                    {
                        // In size mode the period column holds the size limit and is copied as
                        // text without checks.
                        logRotation.logrotationMaxsize = recordSet["period"];
                    }
                    return logRotation;
                }
            }
        }
    }
}
