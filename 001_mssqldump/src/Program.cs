/*
 * Dumps one SQL Server database to a file from the command line. Main parses the arguments and
 * prints usage on --help. Otherwise Dump builds the dump parameters, the server login and any
 * network backup settings, taking passwords from environment variables rather than arguments, and
 * passes them to MsSqlDatabaseProvider.dumpToFile. On success a result file is written under the
 * session path and the returned identifier is printed. SQL errors and other exceptions are printed
 * and give exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using psacommon;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;
using System.Text;

namespace mssqldump
{
    class Program
    {
	    static int Main(string[] args)
        {
            try 
            {
                CmdArgsParser cmdArgs = new CmdArgsParser(args);
                if (cmdArgs.Contains("--help")) 
                {
                    Usage();
                    return 0;
                }
                CidType cid = Dump(cmdArgs);
                // This runs only after Dump returns, so a failed dump never writes this result
                // file.
                psadumpagent.DumpEnv.writeExecuteResult(
                    cmdArgs["--session-path"],
                    false,
                    "mssqldump.result");
                Console.WriteLine(cid.ToString());
                return 0;
            }
            catch (SqlException sqle) 
            {
                StringBuilder sb = new StringBuilder();
                // A SqlException can carry several server errors. Each one is listed with its
                // number, state, severity class and source, so no message after the first is lost.
                foreach (SqlError e in sqle.Errors)
                {
                    sb.Append(
                        String.Format(
                            "{0}\nError Number: {1}, State: {2}, Class: {3}, Source: {4}\n",
                            e.Message, e.Number, e.State, e.Class, e.Source
                        )
                    );
                } 
                Console.WriteLine(sb.ToString());
                return 1;
            }
            catch (Exception e)
            {
                // Any other failure ends here with only its message printed, including an unknown
                // --format rejected by GetDumpFormat.
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        private static CidType Dump(CmdArgsParser options)
        {
            // The same dumpParams object goes to MsSqlDumpEnv and again to dumpToFile, so both see
            // one format and session path.
            DumpParams dumpParams = new DumpParams()
            {
                m_msSqlDumpFormat = GetDumpFormat(options["--format"]),
                m_sessionPath = options["--session-path"]
            };
            DumpEnv dumpEnv = new MsSqlDumpEnv(dumpParams);

            // If USER_PASSWORD is unset, GetEnvironmentVariable returns null, and that null is
            // passed straight to Password.
            DbAdmin dbAdmin = new DbAdmin
            {
                name = options["--user"],
                password = new Password(
                    Environment.GetEnvironmentVariable("USER_PASSWORD")
                )
            };
            DbServer dbServer = new DbServer()
            {
                host = options["--host"],
                dbAdmin = dbAdmin
            };
            System.Collections.Generic.Dictionary<string, string> envVars = new System.Collections.Generic.Dictionary<string, string>();
            // The four network backup keys are set only when --net-dir is present, and only then
            // are --net-user and --remote-dir read. Without --net-dir, envVars reaches the
            // provider empty.
            if (options.Contains("--net-dir"))
            {
                envVars["db_server_network_backup_dir"] = options["--net-dir"];
                envVars["db_server_network_backup_usr"] = options["--net-user"];
                envVars["db_server_temp_backup_dir"] = options["--remote-dir"];
                envVars["db_server_network_backup_pwd"] = Environment.GetEnvironmentVariable("NET_USER_PASSWORD");
            }

            Database database = new Database(options["--database"])
            {
                type = new DatabaseTypeEntity(DatabaseType.MsSql)
            };
            MsSqlDatabaseProvider provider = new MsSqlDatabaseProvider();
            return provider.dumpToFile(
                dumpEnv,
                database,
                dbServer,
                envVars,
                dumpParams,
                options["--file"]
            );
        }

        /// <summary>
        /// The match is exact and case-sensitive. For example, "native" maps to Native, but
        /// "Native" or a missing option falls to default and throws, so Main exits with 1.
        /// </summary>
        private static DumpMsSqlFormat GetDumpFormat(string format)
        {
            switch(format) 
            {
                case "native":
                    return DumpMsSqlFormat.Native;
                case "script":
                    return DumpMsSqlFormat.Script;
                case "nativelocal":
                    return DumpMsSqlFormat.NativeLocal;
                case "nativeifpossible":
                    return DumpMsSqlFormat.NativeIfPossible;
                default:
                    throw new Exception(String.Format("Invalid dump format: {0}", format));
            }
        }

        /// <summary>
        /// Bracketed entries are optional. The network user and remote directory only take effect
        /// together with --net-dir.
        /// </summary>
        private static void Usage() 
        {
            Console.WriteLine("Usage: mssqldump [options]");
            Console.WriteLine("");
            Console.WriteLine("Options:");
            Console.WriteLine("  --host=host");
            Console.WriteLine("  --user=user");
            Console.WriteLine("  --database=database");
            Console.WriteLine("  --format=native|script|nativelocal|nativeifpossible");
            Console.WriteLine("  --file=path");
            Console.WriteLine("  --session-path=path");
            Console.WriteLine("  [--net-dir=path]");
            Console.WriteLine("  [--net-user=user]");
            Console.WriteLine("  [--remote-dir=path]");
            Console.WriteLine("");
            Console.WriteLine("Environment:");
            Console.WriteLine("  USER_PASSWORD=password");
            Console.WriteLine("  [NET_USER_PASSWORD=password]");
        }
    }
}
