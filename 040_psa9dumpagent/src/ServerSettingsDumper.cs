/*
 * Reads the param/val pairs of the misc table into a dictionary the first time MiscSettings is
 * read and returns that same dictionary on every later read.
 */
using psadumpagent;
using System.Collections.Generic;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class ServerSettingsDumper : Dumper
        {

            /// <summary>
            /// Stores values from table 'psa.misc'
            /// </summary>
            private Dictionary<string, string> miscSettings;

            public ServerSettingsDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }


            public Dictionary<string, string> MiscSettings
            {
                get
                {
                    if (this.miscSettings == null)
                    {
                        // Filled in a local first, so if the query throws the field stays null and
                        // the next read tries again.
                        Dictionary<string, string> miscSettings1 = new Dictionary<string, string>();
                        using (PSASQLRecordSet recordSet = Db.query("SELECT `param`, `val` FROM misc"))
                        {
                            while (recordSet.next())
                            {
                                // Columns are taken by position, 0 being param and 1 val; indexer
                                // assignment means a repeated param keeps its last value instead
                                // of throwing.
                                miscSettings1[recordSet[0]] = recordSet[1];
                            }
                        }
                        this.miscSettings = miscSettings1;
                    }
                    return miscSettings;
                }
            }
        }
    }
}
