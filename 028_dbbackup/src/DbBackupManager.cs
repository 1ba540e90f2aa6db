/*
 * Backs up, restores and copies MS SQL and MySQL databases from the command line, checks and
 * repairs orphaned MS SQL users, and tests access to a network share, returning the result as the
 * process exit code. Main parses the arguments, builds a DbBackupManager holding one server's
 * connection details and calls one operation on it. MS SQL work runs T-SQL over SqlConnection and
 * reads users through SMO; MySQL work runs the mysqldump and mysql executables. Backup and Restore
 * share directory state: GetRealBackupPath records the folders it creates so the cleanup can
 * remove them. detectMsSqlServerVersion must run before IsAuxilaryUser, because it sets the
 * version that method reads.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data.SqlClient;
using System.IO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Text.RegularExpressions;
using psacommon;
using psaobsolete;


namespace dbbackup
{
    class DbBackupManager
    {
        // DB server parameters
        private string m_server;
        /// <summary>
        /// Chooses the branch in Backup, Restore and Copy; the orphaned-user commands set it to
        /// MS_SQL without reading -server-type.
        /// </summary>
        private ServerType m_type;
        /// <summary>
        /// Null means no -P option is passed to the MySQL tools; MsConnectionString never uses the
        /// port, so for MS SQL any port has to be part of the server name.
        /// </summary>
        private int? m_port;
        private string m_serverLogin;
        private string m_serverPass;
        /// <summary>
        /// Set only by detectMsSqlServerVersion, and only when its pattern matches; while it is
        /// null, IsAuxilaryUser does not treat user ID 4 as auxiliary.
        /// </summary>
        private Version m_serverVersion;

        // directories created when a backup is placed to a network drive
        private string m_serverDir;
        /// <summary>
        /// Both stay empty unless GetRealBackupPath creates the folder itself, so the cleanup in
        /// Backup and Restore deletes only folders made during this run, never ones that already
        /// existed.
        /// </summary>
        private string m_databaseDir; 

        /// <summary>
        /// Fallback for getConnectionTimeout when the ADOConnectionTimeout setting cannot be read.
        /// </summary>
        private static int defaultConnectionTimeout = 60;       // in seconds
        /// <summary>
        /// 36000 seconds is ten hours; it applies to each single SqlCommand, not to a whole backup
        /// or restore run.
        /// </summary>
        private static int defaultCommandTimeout = 36000;       // in seconds

        /// <summary>
        /// The numeric values are not read anywhere in this class; GetType maps the command-line
        /// text to a member.
        /// </summary>
        public enum ServerType
        {
            MS_SQL  = 0,
            MySql   = 1
        }

        #region Main routine
        /// <summary>
        /// Exit codes: 0 on success or after printing usage, DbBackupException.RetCode for failures
        /// wrapped by this class (21 backup, 22 restore or repair, 23 copy, 100 unknown server
        /// type), and 1 for any other exception.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // parser[0] is the command word and parser["-name"] reads a named option; the
                // optional options are read only after Contains confirms them, and the others are
                // read directly.
                CmdArgsParser parser = new CmdArgsParser(args);

                // Running with no arguments prints help and counts as success rather than as an
                // error.
                if (parser.Count == 0)
                {
                    Usage();
                    return 0;
                }

                // Command names must match exactly, including the leading double dash; anything
                // else reaches the default branch and throws.
                switch (parser[0])
                {
                    case "--backup":
                        // An absent -port becomes an empty string, which GetPort turns into null,
                        // so the MySQL tools fall back to their own default port.
                        DbBackupManager mgr0 = new DbBackupManager(
                            parser["-server"],
                            GetType(parser["-server-type"]),
                            GetPort(parser.Contains("-port") ? parser["-port"] : ""),
                            parser["-server-login"],
                            parser["-server-pwd"]);

                        mgr0.Backup(
                                parser["-database"],
                                parser["-backup-path"],
                                parser.Contains("-temp-dir") ? parser["-temp-dir"] : "",
                                parser.Contains("-net-dir") ? parser["-net-dir"] : "",
                                parser.Contains("-net-user") ? parser["-net-user"] : "",
                                parser.Contains("-net-pwd") ? parser["-net-pwd"] : "");

                        break;
                    

                    case "--restore":
                        DbBackupManager mgr = new DbBackupManager(
                            parser["-server"],
                            GetType(parser["-server-type"]),
                            GetPort(parser.Contains("-port") ? parser["-port"] : ""),
                            parser["-server-login"],
                            parser["-server-pwd"]);

                        // A missing size limit becomes -1, which MsRestore reads as "no limit"; a
                        // non-numeric value makes long.Parse throw before any work starts, and
                        // Main returns 1. -drop-logins is a flag that only has to be present.
                        mgr.Restore(
                                parser.Contains("-sys-user") ? parser["-sys-user"] : "",
                                parser["-database"],
                                parser["-backup-path"],
                                parser.Contains("-temp-dir") ? parser["-temp-dir"] : "",
                                parser.Contains("-net-dir") ? parser["-net-dir"] : "",
                                parser.Contains("-net-user") ? parser["-net-user"] : "",
                                parser.Contains("-net-pwd") ? parser["-net-pwd"] : "",
                                parser.Contains("-max-file-size") ? long.Parse(parser["-max-file-size"]) : -1,
                                parser.Contains("-max-log-size") ? long.Parse(parser["-max-log-size"]) : -1,
                                parser.Contains("-drop-logins"));

                        break;

                    case "--copy":
                        // The instance holds the source server; the destination server, port,
                        // credentials and database go to Copy as arguments. -server-type applies
                        // to both sides.
                        DbBackupManager mgr1 = new DbBackupManager(
                            parser["-src-server"],
                            GetType(parser["-server-type"]),
                            GetPort(parser.Contains("-src-port") ? parser["-src-port"] : ""),
                            parser["-src-server-login"],
                            parser["-src-server-pwd"]);

                        mgr1.Copy(
                                parser["-src-database"],
                                parser["-dst-server"],
                                GetPort(parser.Contains("-dst-port") ? parser["-dst-port"] : ""),
                                parser["-dst-server-login"],
                                parser["-dst-server-pwd"],
                                parser["-dst-database"],
                                parser.Contains("-with-data"),
                                parser.Contains("-copy-if-logins-exist"));

                        break;

                    case "--check-orphaned-users":
                        // The orphaned-user commands support MS SQL only, so the type is fixed
                        // here and no port is used.
                        DbBackupManager checkUsersMgr = new DbBackupManager(
                            parser["-server"],
                            ServerType.MS_SQL,
                            null,
                            parser["-server-login"],
                            parser["-server-pwd"]);

                        checkUsersMgr.CheckOrphanedUsers(
                            parser["-database"]);

                        break;

                    case "--repair-orphaned-user":
                        DbBackupManager repairUsersMgr = new DbBackupManager(
                            parser["-server"],
                            ServerType.MS_SQL,
                            null,
                            parser["-server-login"],
                            parser["-server-pwd"]);

                        repairUsersMgr.RepairOrphanedUser(
                            parser["-database"],
                            parser["-db-user"],
                            parser["-db-user-pwd"]);

                        break;

                    // Static: it needs no database server, only the share path and the credentials
                    // used to reach it.
                    case "--check-network-settings":
                        CheckNetworkSettings(
                            parser["-net-dir"],
                            parser["-net-user"],
                            parser["-net-pwd"]);

                        break;

                    case "--help":
                        Usage();
                        break;

                    default:
                        throw new CommandLineException(string.Format("Unexpected command {0}", parser[0]));
                }

                return 0;
            }
            catch (DbBackupException dbe)
            {
                // A DbBackupException carries its own exit code, so the caller can tell backup,
                // restore and copy failures apart.
                Log.Write(LogType.LOG_ERR, dbe);
                return dbe.RetCode;
            }
            catch (Exception ex)
            {
                Log.Write(LogType.LOG_ERR, ex);
                return 1;
            }
        }
        #endregion

        /// <summary>
        /// Only stores the settings; no connection is opened until an operation runs. Both
        /// directory fields start empty so the cleanup has nothing to delete until
        /// GetRealBackupPath creates a folder.
        /// </summary>
        public DbBackupManager(
            string server,
            ServerType type,
            int? port,
            string serverLogin,
            string serverPass)
        {
            m_server            = server;
            m_type              = type;
            m_port              = port;
            m_serverLogin       = serverLogin;
            m_serverPass        = serverPass;

            m_serverDir         = "";
            m_databaseDir       = "";
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "mssql" is accepted, but "MSSQL" throws a
        /// CommandLineException.
        /// </summary>
        private static ServerType GetType(string str)
        {
            switch (str)
            {
    	        case "mysql":
                    return ServerType.MySql;

                case "mssql":
                    return ServerType.MS_SQL;

                default:
                    throw new CommandLineException( 
                        string.Format("Unexpected type '{0}' of database server. Must be 'mysql' or 'mssql'.", str));
            }
        }

        /// <summary>
        /// Null or empty input gives null, meaning "use the default port". Any value int.TryParse
        /// accepts, including 0 or a negative number, is returned unchanged; other text throws.
        /// </summary>
        private static int? GetPort(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            int res;
            if (!int.TryParse(str, out res))
            {
                throw new CommandLineException(
                        string.Format("Incorrect port '{0}'. Must be integer value.", str));
            }

            return res;
        }
        /// <summary>
        /// Reads a numeric setting through psa.getInstance(); any failure in the lookup reaches the
        /// caller, and both callers replace it with a default.
        /// </summary>
        private static int getConfigDWORDParam(string name)
        {
            return (int)psa.getInstance().get_ConfigDWORD(name);
        }

        /// <summary>
        /// Any exception during the lookup gives the 60-second default, so a missing setting never
        /// stops a connection.
        /// </summary>
        private static int getConnectionTimeout()
        {
            try
            {
                return getConfigDWORDParam("ADOConnectionTimeout");
            }
            catch
            {
                return defaultConnectionTimeout;
            }
        }

        /// <summary>
        /// Called again for every command by ExecuteMsCommand and ExecuteMsQuery, so the setting is
        /// re-read each time rather than cached.
        /// </summary>
        public static int getCommandTimeout()
        {
            try
            {
                return getConfigDWORDParam("ADOCommandTimeout");
            }
            catch
            {
                /*
                 * There are some customers with databases of the size 0.5 -- 1 Gbytes.
                 * We faced with that during the restoring of '/gb' enabled backup of 4 Gb (size of truncated log is about 1 Gb).
                 * Restoring time is more than 1 hour, so we should increase the default value of ADO command timeout.
                 */
                return defaultCommandTimeout;
            }
        }

        /// <summary>
        /// Prepares a name for use inside square brackets by doubling each closing bracket, e.g.
        /// a]b becomes a]]b; null is returned as null.
        /// </summary>
        private static string EscapeSqlName(string name)
        {
            return name == null ? name : name.Replace("]", "]]");
        }

        /// <summary>
        /// Prepares text for a single-quoted T-SQL literal by doubling each apostrophe, e.g. O'Neil
        /// becomes O''Neil; null is returned as null.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        #region DB backup routines
        // MS and MySQL implementation

        private string MsConnectionString
        {
            // A new builder is made on each read, so the timeout setting is read again each time.
            // No initial catalog is set, so connections open in the login's default database, and
            // commands name their database explicitly.
            get
            {
                SqlConnectionStringBuilder res = new SqlConnectionStringBuilder();

                res.DataSource      = m_server;
                res.UserID          = m_serverLogin;
                res.Password        = m_serverPass;
                res.ConnectTimeout  = getConnectionTimeout();

                // The server's certificate is accepted without being checked against a trusted
                // root.
                res.TrustServerCertificate = true;

                return res.ConnectionString;
            }
        }

        /// <summary>
        /// The database server writes the dump to workingPath, and this process then reads it from
        /// netPath and copies it to backupPath. That copy works only when the temp directory as
        /// seen by the server and the network directory as seen here are the same place. Without
        /// -temp-dir and -net-dir, all three paths are equal and the server writes the final file
        /// directly.
        /// </summary>
        private void Backup(
            string  database,
            string  backupPath,
            string  tempDir,
            string  netDir,
            string  netUser,
            string  netPass)
        {
            // These checks run before the try block, so they are not wrapped into code 21; Main
            // reports them with exit code 1.
            if (string.IsNullOrEmpty(database))
            {
                throw new ArgumentException("Invalid -database parameter value");
            }

            if (string.IsNullOrEmpty(backupPath))
            {
                throw new ArgumentException("Invalid -backup-path parameter value");
            }

            RemoteWinConnection connection = null;
            try
            {
                // For C:\dumps\shop.bak this gives C:\dumps; the path root is used only when no
                // directory part can be taken from the path.
                string realBackupDir = Path.GetDirectoryName(backupPath);

                // if directory name is empty we assume that backup path is a drive name with ':' character
                if (string.IsNullOrEmpty(realBackupDir))
                {
                    realBackupDir = Path.GetPathRoot(backupPath);
                }

                string backupFileName   = Path.GetFileName(backupPath);
                // Fallback chain: the temp dir defaults to the backup directory, and the network
                // dir defaults to the temp dir.
                string backupTempDir    = !string.IsNullOrEmpty(tempDir) ? tempDir : realBackupDir;
                string backupNetDir     = !string.IsNullOrEmpty(netDir) ? netDir : backupTempDir;

                // fully qualified path names
                string workingPath      = Path.Combine(backupTempDir, backupFileName);
                // Example: backupPath C:\out\shop.bak and -temp-dir D:\tmp with no -net-dir give
                // workingPath and netPath D:\tmp\shop.bak, which differs from backupPath, so the
                // subfolder step below runs.
                string netPath          = Path.Combine(backupNetDir, backupFileName);

                // connect to the network location if necessary
                if (backupNetDir.StartsWith(@"\\") && !string.IsNullOrEmpty(netUser))
                {
                    // A share is mapped only for a UNC network dir that has a user name; otherwise
                    // the share or local path is used with the credentials of this process.
                    connection = new RemoteWinConnection();
                    connection.ConnectToNetworkResource(
                        GetWinHostName(backupNetDir),
                        new RemoteWinConnection.ConnectionParameters(netUser, netPass));
                }

                // if a backup needs to be copy to the network directory, we need to add some
                // additional path elements (ServerName\DatabaseName) for possibility to backup
                // databates with identical names on the different MS SQL instances.
                // During the copying, these elemnts are also created.
                if (!string.IsNullOrEmpty(netDir) || workingPath != backupPath)
                {
                    workingPath = GetRealBackupPath(database, backupFileName, backupTempDir, false);
                    netPath     = GetRealBackupPath(database, backupFileName, backupNetDir, true);
                }

                switch (m_type)
                {
                    case ServerType.MS_SQL:
                        MsBackup(database, workingPath);
                        break;

                    case ServerType.MySql:
                        MyBackup(database, workingPath);
                        break;

                    default:
                        throw new DbBackupException(100, "Unexpected type of database server.");
                }

                // When the paths are equal, the server already wrote the final file, so no copy
                // and no cleanup take place.
                if (netPath != backupPath)
                {
                    try
                    {
                        // Overwrites an existing file at backupPath.
                        File.Copy(netPath, backupPath, true);
                    }
                    finally
                    {
                        // local and remote files (not created by us) should be always removed.
                        // folders are removed only if they are empty.
                        try
                        {
                            // The file must go first and the database folder before the server
                            // folder, because Directory.Delete without the recursive flag fails on
                            // a non-empty folder. A failure here is only logged, and the backup
                            // still succeeds.
                            File.Delete(netPath);
                            if (!string.IsNullOrEmpty(m_databaseDir))
                            {
                                Directory.Delete(m_databaseDir);
                            }
                            if (!string.IsNullOrEmpty(m_serverDir))
                            {
                                Directory.Delete(m_serverDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogType.LOG_ERR, ex);
                        }
                    }
                }
            }
            catch (DbBackupException)
            {
                // Keeps the original exit code; any other error becomes code 21 with the database
                // name in the message.
                throw;
            }
            catch (Exception ex)
            {
                throw new DbBackupException(21, string.Format("Unable to backup database '{0}'", database), ex);
            }
            finally
            {
                // The mapped share is released on every path out of Backup; a failure to release
                // it is logged rather than thrown, so it cannot hide the real result.
                try
                {
                    if (connection != null)
                    {
                        connection.CancelNetworkConnection();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogType.LOG_ERR, ex);
                }
            }
        }

        /// <summary>
        /// The path is resolved on the SQL Server host, not here. BACKUP DATABASE without INIT
        /// appends a new backup set to an existing file, which is why restore looks for the newest
        /// full set in the file.
        /// </summary>
        private void MsBackup(
            string  database,
            string  backupPath)
        {
            using (SqlConnection connection = new SqlConnection(MsConnectionString))
            {
                connection.Open();

                ExecuteMsCommand(
                String.Format(
                /* {0} - DB name
                 * {1} - backup file
                 */
                "BACKUP DATABASE [{0}] TO DISK='{1}'",
                EscapeSqlName(database), EscapeSqlString(backupPath)), 
                connection);
            }
        }

        /// <summary>
        /// A bare drive such as D: gets a backslash first, so the combined path is rooted
        /// (D:\server\...) instead of relative to the drive's current directory. Directory
        /// separators in the server and database names become underscores, so each name stays one
        /// path level.
        /// </summary>
        private string GetRealBackupPath(string database, string backupFileName, string path, bool create)
        {
            if (path.EndsWith(":"))
            {
                path += @"\";
            }

            string serverDir = Path.Combine(
                path, 
                m_server.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_'));

            // Directories are recorded in the fields only when this call creates them; a folder
            // that already exists is left alone by the later cleanup.
            if ((create) && (!Directory.Exists(serverDir)))
            {
                Directory.CreateDirectory(serverDir);
                m_serverDir = serverDir;
            }

            string databaseDir = Path.Combine(
                serverDir, 
                database.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_'));

            if ((create) && (!Directory.Exists(databaseDir)))
            {
                Directory.CreateDirectory(databaseDir);
                m_databaseDir = databaseDir;
            }

            return Path.Combine(databaseDir, backupFileName);
        }

        /// <summary>
        /// Returns the host part of a UNC path: \\host\share\dir gives host, and \\host alone gives
        /// host, because IndexOf returns -1, which is below the start index of 2.
        /// </summary>
        public static string GetWinHostName(string path)
        {
            const int serverNameStart = 2;

            if (!path.StartsWith(@"\\"))
            {
                throw new DbBackupException(100, string.Format("Path is not network path ({0})", path));
            }

            // The search starts at index 2, past the leading two backslashes.
            int serverNameEnd = path.IndexOf(@"\", serverNameStart);
            if (serverNameEnd < serverNameStart)
            {
                return path.Substring(serverNameStart);
            }

            return path.Substring(serverNameStart, serverNameEnd - serverNameStart);
        }

        /// <summary>
        /// The dump is written by redirecting mysqldump's output with &gt; to backupPath inside the
        /// command line. -Q quotes identifiers, and the -- before the database name keeps a name
        /// that starts with a dash from being read as an option.
        /// </summary>
        private void MyBackup(
            string database,
            string backupPath)
        {
            // The executable and the my.ini defaults file are located through configuration values
            // read with psa.getInstance().
            string execPath = Path.Combine(psa.getInstance()["MYSQL_BIN_D"], "mysqldump");

            psacommon.ExecUtils.ExecResult execRes = psacommon.ExecUtils.execExtUtil(
                execPath,
                "--defaults-file=" + psacommon.ExecUtils.escapeCmdArgument(Path.Combine(psa.getInstance()["MYSQL_VAR_D"], "my.ini")) + 
                // -R key specify that stored procedures of database be exported as well.
                " -Q -R " +
                psacommon.ExecUtils.escapeCmdArgument("-h" + m_server) + " " +
                (m_port == null ? "" : psacommon.ExecUtils.escapeCmdArgument("-P" + m_port) + " ") +
                psacommon.ExecUtils.escapeCmdArgument("-u" + m_serverLogin) + " " +
                psacommon.ExecUtils.escapeCmdArgument("-p" + m_serverPass) +
                " -- " +
                psacommon.ExecUtils.escapeCmdArgument(database) + " > " +
                psacommon.ExecUtils.escapeCmdArgument(backupPath));

            // Any non-zero exit code becomes a plain Exception carrying the tool's output, which
            // Backup wraps as code 21.
            if (0 != execRes.ExitCode)
                throw new Exception(execRes.OutputString);
        }


        /// <summary>
        /// Works like Backup in reverse: the backup file is copied to the network location first,
        /// then the server restores from workingPath, and the copy and any created folders are
        /// removed in finally, whether or not the restore succeeded.
        /// </summary>
        private void Restore(
            string  sysUser,
            string  database,
            string  backupPath,
            string  tempDir,
            string  netDir,
            string  netUser,
            string  netPass,
            long    maxFileSize,
            long    maxLogSize,
            bool    dropLogins)
        {
            // Like in Backup, these checks and the path arithmetic below run outside the try
            // block, so their errors reach Main unwrapped and give exit code 1.
            if (string.IsNullOrEmpty(database))
            {
                throw new ArgumentException("Invalid -database parameter value");
            }

            if (string.IsNullOrEmpty(backupPath))
            {
                throw new ArgumentException("Invalid -backup-path parameter value");
            }

            string realBackupDir = Path.GetDirectoryName(backupPath);
            if (string.IsNullOrEmpty(realBackupDir))
            {
                realBackupDir = Path.GetPathRoot(backupPath);
            }

            string backupFileName   = Path.GetFileName(backupPath);
            string backupTempDir    = !string.IsNullOrEmpty(tempDir) ? tempDir : realBackupDir;
            string backupNetDir     = !string.IsNullOrEmpty(netDir) ? netDir : backupTempDir;

            // fully qualified path names
            string workingPath      = Path.Combine(backupTempDir, backupFileName);
            string netPath          = Path.Combine(backupNetDir, backupFileName);

            RemoteWinConnection connection = null;
            try
            {
                // connect to the network location if necessary
                if (backupNetDir.StartsWith(@"\\") && !string.IsNullOrEmpty(netUser))
                {
                    // The share is mapped before the copy below, because the copy writes through
                    // it.
                    connection = new RemoteWinConnection();
                    connection.ConnectToNetworkResource(
                        GetWinHostName(backupNetDir),
                        new RemoteWinConnection.ConnectionParameters(netUser, netPass));
                }

                // if a backup needs to be copy to the network directory, we need to add some
                // additional path elements (ServerName\DatabaseName) for possibility to backup
                // databates with identical names on the different MS SQL instances.
                // During the copying, these elemnts are also created.
                if (!string.IsNullOrEmpty(netDir) || workingPath != backupPath)
                {
                    // workingPath is where the server will read the file; netPath is the same file
                    // reached from this process, with the server and database folders created
                    // there.
                    workingPath = GetRealBackupPath(database, backupFileName, backupTempDir, false);
                    netPath     = GetRealBackupPath(database, backupFileName, backupNetDir, true);
                    // Overwrites any earlier copy left at netPath.
                    File.Copy(backupPath, netPath, true);
                }

                // MySQL restore needs sysUser, MS SQL restore needs the size limits and the login
                // option; each routine ignores the other's parameters.
                switch (m_type)
                {
                    case ServerType.MS_SQL:
                        MsRestore(database, workingPath, maxFileSize, maxLogSize, dropLogins);
                        break;

                   case ServerType.MySql:
                        MyRestore(sysUser, database, workingPath);
                        break;

                    default:
                        throw new DbBackupException(100, "Unexpected type of database server.");
                }
            }
            catch (DbBackupException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DbBackupException(22, string.Format("Unable to restore database '{0}'", database), ex);
            }
            finally
            {
                try
                {
                    // When netPath equals backupPath, no copy was made, so the caller's own backup
                    // file is never deleted. The deletes share one try, so if the file cannot be
                    // removed the folders are left as well.
                    if (netPath != backupPath)
                    {
                        // local and remote files (not created by us) should be always removed.
                        // folders are removed only if they are empty.
                        File.Delete(netPath);
                        if (!string.IsNullOrEmpty(m_databaseDir))
                        {
                            Directory.Delete(m_databaseDir);
                        }
                        if (!string.IsNullOrEmpty(m_serverDir))
                        {
                            Directory.Delete(m_serverDir);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogType.LOG_ERR, ex);
                }

                // A separate try, so a failed file cleanup still lets the share be released.
                try
                {
                    if (connection != null)
                    {
                        connection.CancelNetworkConnection();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogType.LOG_ERR, ex);
                }
            }
        }

        // Restore routines
        private void CheckMsDump(string backupPath, short lastBackupPosition, SqlConnection connection)
        {
            try
            {
                ExecuteMsCommand(
                    /* {0} - backup file
                     * {1} - backup position in backup file
                        */
                    string.Format("RESTORE VERIFYONLY FROM DISK='{0}' WITH FILE = {1}", EscapeSqlString(backupPath), lastBackupPosition),
                    connection);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Not valid backup:", ex);
            }
        }

        /// <summary>
        /// Reads the file list of the chosen backup set and returns the largest data file size and
        /// the largest log file size, in bytes; a value stays 0 when no file of that type is
        /// listed. A dump with more than one data file or more than one log file is rejected.
        /// </summary>
        private Tuple<long, long> GetMaxFileSizeFromDump(string backupPath, short lastBackupPosition, SqlConnection connection)
        {
            long fileMaxSize = 0;
            long logMaxSize = 0;
            int fileCount = 0;
            int logCount = 0;

            try
            {
                using (SqlDataReader reader = ExecuteMsQuery(
                    /* {0} - backup file
                     * {1} - backup position in backup file
                        */
                    string.Format("RESTORE FILELISTONLY FROM DISK='{0}' WITH FILE = {1}", EscapeSqlString(backupPath), lastBackupPosition),
                    connection))
                {
                    while (reader.Read())
                    {
                        string type = reader["Type"].ToString();
                        // The Size column is read through its string form and parsed as a long.
                        long size = long.Parse(reader["Size"].ToString());

                        switch (type)
                        {
                            // Only rows of type D (data) and L (log) are counted; rows of any
                            // other type are skipped.
                            case "D":
                                ++fileCount;
                                if (size > fileMaxSize)
                                {
                                    fileMaxSize = size;
                                }
                                break;
                            case "L":
                                ++logCount;
                                if (size > logMaxSize)
                                {
                                    logMaxSize = size;
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to determine database file size:", ex);
            }

            // These checks sit outside the try block, so their messages are not wrapped as "Unable
            // to determine database file size".
            if (1 < fileCount)
            {
                throw new ApplicationException("Unable to restore the Microsoft SQL database: Dump contains more than one database files");
            }

            if (1 < logCount)
            {
                throw new ApplicationException("Unable to restore the Microsoft SQL database: Dump contains more than one log files");
            }

            return new Tuple<long, long>(fileMaxSize, logMaxSize);
        }

        /// <summary>
        /// Scans every backup set in the file and returns the position of the full backup
        /// (BackupType 1) with the latest finish time. Because the comparison is &gt;=, a later row
        /// wins a tie. If no full backup is found, position 1 is returned. Example: sets 1 full, 2
        /// differential, 3 full finished later gives 3.
        /// </summary>
        private short GetLastBackupPosition(string backupPath, SqlConnection connection)
        {
            DateTime lastBackupDate = DateTime.MinValue;
            short lastBackupPosition = 1;

            try
            {
                using (SqlDataReader reader = ExecuteMsQuery(
                    /* {0} - backup file */
                    string.Format("RESTORE HEADERONLY FROM DISK='{0}'", EscapeSqlString(backupPath)),
                    connection))
                {
                    while (reader.Read())
                    {
                        if (short.Parse(reader["BackupType"].ToString()) == 1) // Type of backup "Full"
                        {
                            DateTime suspsctedBackupDate = DateTime.Parse(reader["BackupFinishDate"].ToString());
                            if (suspsctedBackupDate >= lastBackupDate)
                            {
                                lastBackupDate = suspsctedBackupDate;
                                lastBackupPosition = short.Parse(reader["Position"].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Not valid backup:", ex);
            }

            return lastBackupPosition;
        }

        /// <summary>
        /// Uses four connections in turn: checks on the dump, collecting the logins of the existing
        /// database, the restore with its follow-up steps, and printing the user list. The logins
        /// must be collected before RESTORE replaces the database.
        /// </summary>
        private void MsRestore(
            string  database,
            string  backupPath,
            long    maxFileSize,
            long    maxLogSize,
            bool    dropLogins)
        {
            List<string> neededLogins = new List<string>();
            short lastBackupPosition = 1;

            using (SqlConnection connection = new SqlConnection(MsConnectionString))
            {
                connection.Open();

                // Needed before the user listing below, because IsAuxilaryUser reads the version
                // to decide about user ID 4.
                detectMsSqlServerVersion(connection);

                lastBackupPosition = GetLastBackupPosition(backupPath, connection);

                CheckMsDump(backupPath, lastBackupPosition, connection);
                Tuple<long, long> dumpFileSizes = GetMaxFileSizeFromDump(backupPath, lastBackupPosition, connection);

                // -1 turns a limit off; the sizes are in bytes, and the message shows whole
                // megabytes by integer division, e.g. 3221225472 bytes shows as 3072Mb.
                if (maxFileSize != -1 && dumpFileSizes.Item1 > maxFileSize)
                {
                    throw new ApplicationException(string.Format(
                        "Unable to restore the Microsoft SQL database: '{0}': File size ({1}Mb) in backup is greater than the maximum allowed size: {2}Mb",
                        database, dumpFileSizes.Item1 / (1024 * 1024), maxFileSize / (1024 * 1024)));
                }

                if (maxLogSize != -1 && dumpFileSizes.Item2 > maxLogSize)
                {
                    throw new ApplicationException(string.Format(
                        "Unable to restore the Microsoft SQL database: '{0}': Log file size ({1}Mb) in backup is greater than the maximum allowed size: {2}Mb",
                        database, dumpFileSizes.Item2 / (1024 * 1024), maxLogSize / (1024 * 1024)));
                }
            }

            // The connection is passed unopened; CollectNeededLogins opens its own SMO connection.
            // If the database does not exist yet, the list stays empty.
            if (!dropLogins)
            {
                using (SqlConnection connection = new SqlConnection(MsConnectionString))
                {
                    CollectNeededLogins(connection, database, neededLogins);
                }
            }

            using (SqlConnection connection = new SqlConnection(MsConnectionString))
            {
                connection.Open();

                // Restores the newest full backup set found above, not simply the first set in the
                // file.
                string withClause = string.Format("WITH FILE = {0}",lastBackupPosition);

                string movingString = GetMovingString(database, backupPath, lastBackupPosition, connection);
                // REPLACE is added only together with MOVE clauses, which exist whenever the
                // backup lists at least one file; it allows overwriting an existing database of
                // that name.
                if (!string.IsNullOrEmpty(movingString))
                {
                    withClause += string.Format(", {0}, REPLACE", movingString);
                }

                string cmdStr = string.Format(
                    /* {0} - db name
                    * {1} - backup file
                    * {2} - with clause
                    */
                    "RESTORE DATABASE [{0}] FROM DISK='{1}' {2}",
                    EscapeSqlName(database), EscapeSqlString(backupPath), withClause);

                // Null means the database does not exist, so there is nothing to switch. Otherwise
                // every mode except SINGLE_USER is switched, with ROLLBACK IMMEDIATE disconnecting
                // other sessions and rolling back their open transactions so RESTORE can get
                // exclusive access.
                string accessModeString = getDatabaseUserAccess(connection, database);
                bool changeMode = !string.IsNullOrEmpty(accessModeString) && accessModeString != "SINGLE_USER";
                if (changeMode)
                {
                    ExecuteMsCommand(
                    /* {0} - db name
                     */
                    string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", EscapeSqlName(database)),
                    connection);
                }

                try
                {
                    // If the restore fails, the previous access mode is set back before
                    // rethrowing; on success it is not set back here.
                    ExecuteMsCommand(cmdStr, connection);
                }
                catch (Exception)
                {
                    if (changeMode)
                    {
                        ExecuteMsCommand(
                            /* {0} - db name
                             * {1} - db mode
                             */
                            string.Format("ALTER DATABASE [{0}] SET {1}", EscapeSqlName(database), accessModeString),
                            connection);
                    }

                    throw;
                }

                // These run only after a successful restore and act inside the restored database
                // through USE.
                dropDDLTriggers(database, connection);
                dropExecuteAsDboProcedures(database, connection);
                dropExecuteAsDboTriggers(database, connection);

                // Recreates missing users and maps the restored users back to the server logins of
                // the same names collected before the restore.
                if (!dropLogins)
                {
                    FixNeededLogins(database, connection, neededLogins);
                }
            }

            // check orphaned users
            using (SqlConnection connection = new SqlConnection(MsConnectionString))
            {
                // Writes the restored database's users and their logins to standard output as XML.
                WriteMsDbUsers(connection, database, false);
            }
        }

        /// <summary>
        /// Returns the access mode text from sys.databases, e.g. MULTI_USER or SINGLE_USER, or null
        /// when no database of that name exists.
        /// </summary>
        private string getDatabaseUserAccess(SqlConnection connection, string database)
        {
            using (SqlDataReader reader = ExecuteMsQuery(string.Format("SELECT user_access_desc FROM sys.databases WHERE name = '{0}'", EscapeSqlString(database)), connection))
            {
                if(reader.Read())
                {
                    return reader["user_access_desc"].ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Drops every stored procedure whose EXECUTE AS principal is 1 (dbo) or -2 (OWNER). The
        /// cursor is INSENSITIVE, so it reads a fixed copy of the list while the drops change the
        /// catalog. The DROP is built as dynamic SQL because an object name cannot be given in a
        /// variable.
        /// </summary>
        private void dropExecuteAsDboProcedures(string database, SqlConnection connection)
        {
            // Get DB === EXECUTE AS 'dbo' === procedures and drop them.

            string sqlStr = string.Format(
@"USE [{0}]

DECLARE @proc_name sysname
DECLARE @exec_str varchar(255)
DECLARE proc_cursor INSENSITIVE CURSOR FOR
    SELECT OBJECT_NAME(m.object_id) FROM sys.sql_modules m
    JOIN sys.objects o ON o.object_id = m.object_id
    WHERE o.type = 'P' AND m.execute_as_principal_id IN (1, -2)

OPEN proc_cursor
FETCH FROM proc_cursor INTO @proc_name

WHILE @@fetch_status = 0
BEGIN
    SELECT @exec_str = 'DROP PROCEDURE [' + @proc_name + ']'
    EXEC (@exec_str)
    FETCH FROM proc_cursor INTO @proc_name
END

CLOSE proc_cursor
DEALLOCATE proc_cursor
"
, EscapeSqlName(database));

            // The USE at the top of the batch makes the catalog views and drops refer to the
            // restored database, not to the connection's default database.
            ExecuteMsCommand(sqlStr, connection);
        }

        /// <summary>
        /// parent_class 0 selects database-scoped triggers, which are dropped with ON DATABASE;
        /// triggers on tables are left to dropExecuteAsDboTriggers.
        /// </summary>
        private void dropDDLTriggers(string database, SqlConnection connection)
        {
            // In MS SQL Server 2016 DB-level DDL-triggers may appear in the restored database.
            // Get DB === DDL === triggers and drop them.

            string sqlStr = string.Format(
@"USE [{0}]

DECLARE @trigger_name sysname
DECLARE @exec_str varchar(255)
DECLARE trigger_cursor INSENSITIVE CURSOR FOR
    SELECT t.name FROM sys.triggers t
    WHERE t.parent_class = 0

OPEN trigger_cursor
FETCH FROM trigger_cursor INTO @trigger_name

WHILE @@fetch_status = 0
BEGIN
    SELECT @exec_str = 'DROP TRIGGER [' + @trigger_name + '] ON DATABASE'
    EXEC (@exec_str)
    FETCH FROM trigger_cursor INTO @trigger_name
END

CLOSE trigger_cursor
DEALLOCATE trigger_cursor
"
, EscapeSqlName(database));

            ExecuteMsCommand(sqlStr, connection);
        }

        /// <summary>
        /// Drops triggers of type TR that run as dbo or as owner, the same rule as for procedures;
        /// DROP TRIGGER without ON DATABASE targets triggers on objects.
        /// </summary>
        private void dropExecuteAsDboTriggers(string database, SqlConnection connection)
        {
            // Get DB === EXECUTE AS 'dbo' === triggers and drop them.
            string sqlStr = string.Format(
@"USE [{0}]

DECLARE @trigger_name sysname
DECLARE @exec_str varchar(255)
DECLARE trigger_cursor INSENSITIVE CURSOR FOR
    SELECT OBJECT_NAME(m.object_id) FROM sys.sql_modules m
    JOIN sys.objects o ON o.object_id = m.object_id
    WHERE o.type = 'TR' AND m.execute_as_principal_id IN (1, -2)

OPEN trigger_cursor
FETCH FROM trigger_cursor INTO @trigger_name

WHILE @@fetch_status = 0
BEGIN
    SELECT @exec_str = 'DROP TRIGGER [' + @trigger_name + ']'
    EXEC (@exec_str)
    FETCH FROM trigger_cursor INTO @trigger_name
END

CLOSE trigger_cursor
DEALLOCATE trigger_cursor
"
, EscapeSqlName(database));

            ExecuteMsCommand(sqlStr, connection);
        }

        private void detectMsSqlServerVersion(SqlConnection connection)
        {
            SqlCommand cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT @@VERSION";
            string resStr = (String) cmd.ExecuteScalar();

            // Microsoft SQL Server 2000 - 8.00.194 (Intel X86)
            // Microsoft SQL Server 2000 - 8.00.2039 (Intel X86)
            // Microsoft SQL Server 2005 - 9.00.3042.00 (Intel X86)
            Match match = Regex.Match(resStr, @"-\s(?<version>\d+[\d\.]*)");
            // The Version constructor throws on a match it cannot parse.
            if(match.Success)
                m_serverVersion = new Version(match.Groups["version"].Value);
        }

        /// <summary>
        /// Builds a comma-separated list of MOVE clauses giving each file in the backup a new
        /// unique name. Log files go to dataDir and all other files go to programFilesDir, both
        /// filled in by PSAUtils.GetSQLDataLocations.
        /// </summary>
        private string GetMovingString(string database, string workingPath, short lastBackupPosition, SqlConnection connection)
        {
            string programFilesDir = string.Empty;
            string dataDir = string.Empty;
            PSAUtils.GetSQLDataLocations(connection, ref programFilesDir, ref dataDir);

            string movingString = string.Empty;

            using (SqlDataReader reader = ExecuteMsQuery(
                /* {0} - backup file
                 * {1} - backup position in backup file
                    */
                string.Format("RESTORE FILELISTONLY FROM DISK='{0}' WITH FILE = {1}", EscapeSqlString(workingPath), lastBackupPosition),
                connection))
            {
                string sep = string.Empty;
                while (reader.Read())
                {
                    string logicalName = reader["LogicalName"].ToString();
                    string physicalName = reader["PhysicalName"].ToString();
                    string type = reader["Type"].ToString();

                    /*
                     * Hack for the old Microsoft SQL 2000 versions. 
                     * Fixes pre-restoring issues "you are not owner" and/or "share violation" (under XP64 of course:) on the (remote) database owner machine 
                     * if the database backup was created on older versions of Windows (Win XP32).
                     */
                    string fileName = database + "_" + Guid.NewGuid().ToString("N") + Path.GetExtension(physicalName);

                    // Example: database shop and physical name C:\old\shop.mdf give shop_ followed
                    // by 32 hex digits and .mdf; only the extension of the old path is kept.
                    string realFilePath = Path.Combine(type == "L" ? dataDir : programFilesDir, fileName);

                    movingString += string.Format(
                        /* {0} - separator
                         * {1} - name of file inside db (main db, log, temp, etc)
                         * {2} - new file path
                         */
                        "{0}MOVE '{1}' TO '{2}'",
                        sep, EscapeSqlString(logicalName), EscapeSqlString(realFilePath));

                    // The first clause has no leading comma, and each later one is joined with a
                    // comma and a space.
                    sep = ", ";
                }
            }

            return movingString;
        }

        /// <summary>
        /// Collects the login names of the database's users through SMO, skipping users without a
        /// login and auxiliary users. A database that does not exist adds nothing. The
        /// SqlConnection parameter is not used, because SMO opens its own connection from
        /// MsConnectionString.
        /// </summary>
        private void CollectNeededLogins(SqlConnection connection, string database, List<string> neededLogins)
        {
            ServerConnection serverConnection = null;

            try
            {
                serverConnection = new ServerConnection(new Microsoft.Data.SqlClient.SqlConnection(MsConnectionString));
                Server server = new Server(serverConnection);
                Database db = server.Databases[database];
                // SMO returns null for a database name it does not find, so a first-time restore
                // has no logins to collect.
                if (db != null)
                {
                    foreach (User user in db.Users)
                    {
                        if (!string.IsNullOrEmpty(user.Login) && !IsAuxilaryUser(user))
                        {
                            neededLogins.Add(user.Login);
                        }
                    }
                }
            }
            finally
            {
                // Disconnects even when enumerating the users throws.
                if (serverConnection != null)
                    serverConnection.Disconnect();
            }
        }

        /// <summary>
        /// Logins that no longer exist on the server are skipped. The code assumes each user has
        /// the same name as its login, both when creating the user and when mapping it.
        /// </summary>
        private void FixNeededLogins(string database, SqlConnection connection, List<string> neededLogins)
        {
            foreach (string login in neededLogins)
            {
                if (IsLoginExist(login, connection))
                {
                    // sp_grantdbaccess adds a user for the login in the restored database when the
                    // backup has no user of that name.
                    if (!IsUserExists(database, login, connection))
                    {
                        // re-added user from login
                        ExecuteMsCommand(
                            /* {0} - DB
                             * {1} - user name
                             */
                            string.Format("exec [{0}].dbo.sp_grantdbaccess '{1}'", EscapeSqlName(database), EscapeSqlString(login)),
                            connection);
                    }

                    // Runs for existing and new users alike, so a user restored with a stale
                    // mapping is also pointed at the current login.
                    BindLoginToUser(database, login, connection);
                }
            }
        }

        /// <summary>
        /// True when any row in the database's sysusers has this name; the reader is closed before
        /// the caller runs its next command.
        /// </summary>
        private bool IsUserExists(string database, string userName, SqlConnection connection)
        {
            using (SqlDataReader dataReader = ExecuteMsQuery(
                /* {0} - DB
                 * {1} - user name
                 */
                string.Format("select * from [{0}].dbo.sysusers where name = '{1}'", EscapeSqlName(database), EscapeSqlString(userName)),
                connection))
            {
                return dataReader.Read();
            }
        }

        /// <summary>
        /// Prints &lt;users&gt;&lt;user name=... login=.../&gt;&lt;/users&gt; to standard output.
        /// With checkOrphaned true, only the names are printed; the user list itself is not
        /// filtered. Auxiliary users are left out in both modes, and each listed user is also
        /// written to the debug log.
        /// </summary>
        private void WriteMsDbUsers(SqlConnection connection, string database, bool checkOrphaned)
        {
            ServerConnection serverConnection = null;

            try
            {
                serverConnection = new ServerConnection(new Microsoft.Data.SqlClient.SqlConnection(MsConnectionString));
                Server server = new Server(serverConnection);
                Database db = server.Databases[database];

                using (XmlTextWriter tw = new XmlTextWriter(Console.Out))
                {
                    tw.Formatting = Formatting.Indented;
                    tw.WriteStartElement("users");
                    foreach (User user in db.Users)
                    {
                        if (!IsAuxilaryUser(user))
                        {
                            Log.Write(LogType.LOG_DEBUG, user.Name + " " + user.Login + " " + user.ID.ToString());
                            tw.WriteStartElement("user");
                            tw.WriteAttributeString("name", user.Name);

                            // In orphan-check mode the login is left out of the output.
                            if (!checkOrphaned)
                            {
                                tw.WriteAttributeString("login", user.Login);
                            }

                            tw.WriteEndElement();
                        }
                    }
                    tw.WriteEndElement();
                }
            }
            finally
            {
                if (serverConnection != null)
                    serverConnection.Disconnect();
            }
        }

        /// <summary>
        /// Treats these as auxiliary: user IDs 1 (dbo) and 2 (guest), ID 4 (sys) only when the
        /// detected major version is above 8, the INFORMATION_SCHEMA user, and any user whose login
        /// contains a backslash, which is the domain\name form of Windows logins.
        /// </summary>
        private bool IsAuxilaryUser(User user)
        {
            if (user.ID == 1)
            {
                return true;
            }

            if (user.ID == 2)
            {
                return true;
            }

            // With no detected version, a user with ID 4 is not treated as auxiliary and appears
            // in the output.
            if (user.ID == 4 && m_serverVersion != null && m_serverVersion.Major > 8)
            {
                return true;
            }

            if (user.Name == "INFORMATION_SCHEMA")
            {
                return true;
            }

            if (user.Login.Contains("\\"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns any non-DbBackupException error into code 22 here, so Restore's own wrapping is
        /// not reached for MySQL failures.
        /// </summary>
        private void MyRestore(
            string  sysUser,
            string  database,
            string  backupPath)
        {
            try
            {
                ExecMyScript(sysUser, backupPath, database);
            }
            catch (DbBackupException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DbBackupException(22, string.Format("Unable to restore database '{0}'", database), ex);
            }
        }

        private void ExecMyScript(string sysUser, string fileName, string database)
        {
            string execPath = Path.Combine(psa.getInstance()["MYSQL_BIN_D"], "mysql");

            // The third step turns CREATE DEFINER=`u`@`h` PROCEDURE into CREATE PROCEDURE, so the
            // procedure is owned by the restoring login; utf8 is set as the client character set
            // for reading the dump.
            string cmdargs =
                "type " + psacommon.ExecUtils.escapeCmdArgument(fileName) +
                " | " + 
                // sanitizing mysqldump output for old MySQL versions, as a result the procedures created by regular database user root with restrictions (SQL SECURITY DEFINER) will be created with the current user ("ALTER DEFINER")
                @"powershell.exe -NoProfile -Command ""($Input | %{$_}) -replace '/\*(!|!\d+\s)(DEFINER|SQL SECURITY DEFINER)=', '/*DEFINER='""" +
                " | " +
                // sanitizing mysqldump output for new MySQL versions, as a result the procedures created by regular database user root with restrictions (SQL SECURITY DEFINER) will be created with the current user ("ALTER DEFINER")
                @"powershell.exe -NoProfile -Command ""($Input | %{$_}) -replace '\sDEFINER=.+\sSQL SECURITY DEFINER\s', ' '""" +
                " | " +
                // strip DEFINER from CREATE PROCEDURE statements
                @"powershell.exe -NoProfile -Command ""($Input | %{$_}) -replace '^CREATE\sDEFINER=.+\sPROCEDURE\s', 'CREATE PROCEDURE '""" +
                " | " +
                psacommon.ExecUtils.escapeCmdArgument(execPath) +
                " --defaults-file=" + psacommon.ExecUtils.escapeCmdArgument(Path.Combine(psa.getInstance()["MYSQL_VAR_D"], "my.ini")) +
                " " + psacommon.ExecUtils.escapeCmdArgument("-h" + m_server) +
                (m_port == null ? "" : " " + psacommon.ExecUtils.escapeCmdArgument("-P" + m_port)) +
                " " + psacommon.ExecUtils.escapeCmdArgument("-u" + m_serverLogin) +
                " " + psacommon.ExecUtils.escapeCmdArgument("-p" + m_serverPass) +
                " " + psacommon.ExecUtils.escapeCmdArgument("--default-character-set=utf8") +
                " " + psacommon.ExecUtils.escapeCmdArgument(database);

            psacommon.ExecUtils.ExecResult execRes;

            // With no sysUser, the pipeline runs as this process. Otherwise the whole pipeline is
            // escaped as one argument for cmd.exe /c and passed to the filemng.exe command line
            // together with sysUser.
            if (string.IsNullOrEmpty(sysUser))
            {
                execRes = psacommon.ExecUtils.execExtUtil("", cmdargs);
            }
            else
            {
                execRes = psacommon.ExecUtils.execExtUtil("", "zalnotor sbin filemng.exe " + psacommon.ExecUtils.escapeCmdArgument(sysUser) + " exec cmd.exe /c " + psacommon.ExecUtils.escapeCmdArgument(cmdargs));
            }

            // Any non-zero exit code becomes an Exception carrying the output, which MyRestore
            // wraps as code 22.
            if (0 != execRes.ExitCode)
                throw new Exception(execRes.OutputString);
        }

        /// <summary>
        /// Opens a connection only to detect the version that IsAuxilaryUser needs, then prints
        /// user names without logins.
        /// </summary>
        private void CheckOrphanedUsers(string database)
        {
            // check orphaned users
            using (SqlConnection connection = new SqlConnection(MsConnectionString))
            {
                connection.Open();
                detectMsSqlServerVersion(connection);
                WriteMsDbUsers(connection, database, true);
            }
        }

        /// <summary>
        /// Creates the login when it is missing, with the given password and the database as its
        /// default database, then maps the database user of the same name to it. Errors other than
        /// DbBackupException become code 22.
        /// </summary>
        private void RepairOrphanedUser(
            string  database,
            string  dbUser,
            string  dbUserPwd)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(MsConnectionString))
                {
                    connection.Open();

                    if (!IsLoginExist(dbUser, connection))
                    {
                        ExecuteMsCommand(
                            /* {0} - login/user
                             * {1} - password for login
                             * {2} - database name
                             */
                            string.Format("exec master.dbo.sp_addlogin '{0}', N'{1}', [{2}]", EscapeSqlString(dbUser), EscapeSqlString(dbUserPwd), EscapeSqlName(database)),
                            connection);
                    }

                    BindLoginToUser(database, dbUser, connection);
                }
            }
            catch (DbBackupException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DbBackupException(22, string.Format("Unable to repair orphaned user '{0}'", dbUser), ex);
            }
        }

        /// <summary>
        /// sp_change_users_login with update_one links the user named login to the server login of
        /// the same name, inside the given database through a three-part name.
        /// </summary>
        private void BindLoginToUser(string database, string login, SqlConnection connection)
        {
            ExecuteMsCommand(
                /* {0} - database name
                 * {1} - login/user
                 */
                string.Format("exec [{0}].dbo.sp_change_users_login 'update_one', '{1}', '{1}'", EscapeSqlName(database), EscapeSqlString(login)),
                connection);
        }

        /// <summary>
        /// True when master's syslogins view has a row with this name.
        /// </summary>
        private bool IsLoginExist(string login, SqlConnection connection)
        {
            using (SqlDataReader dataReader = ExecuteMsQuery(
                /* {0} - login */
                string.Format("select * from master.dbo.syslogins where name = '{0}'", EscapeSqlString(login)),
                connection))
            {
                return dataReader.Read();
            }
            
        }

        /// <summary>
        /// The connection must already be open; returns the affected row count reported by
        /// ExecuteNonQuery.
        /// </summary>
        private int ExecuteMsCommand(string commandStr, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand(commandStr, connection);
            command.CommandTimeout = getCommandTimeout();
            return command.ExecuteNonQuery();
        }
        /// <summary>
        /// The caller must dispose the reader. Without MARS a SqlConnection allows only one open
        /// reader, so each caller closes its reader in a using block before running the next
        /// command.
        /// </summary>
        private SqlDataReader ExecuteMsQuery(string queryStr, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand(queryStr, connection);
            command.CommandTimeout = getCommandTimeout();
            return command.ExecuteReader();
        }
        #endregion

        #region Copy implementation

        /// <summary>
        /// dstPort is used only on the MySQL path; the MS SQL copy ignores it. Errors other than
        /// DbBackupException become code 23.
        /// </summary>
        private void Copy(
            string  srcDbName,
            string  dstSrv,
            int?    dstPort,
            string  dstSrvLogin,
            string  dstSrvPwd,
            string  dstDbName,
            bool    withData,
            bool    copyIFLoginsExist)
        {
            try
            {
                switch (m_type)
                {
                    case ServerType.MS_SQL:
                        MsCopy(srcDbName, dstSrv, dstSrvLogin, dstSrvPwd, dstDbName, withData, copyIFLoginsExist);
                        break;

                    case ServerType.MySql:
                        MyCopy(srcDbName, dstSrv, dstPort, dstSrvLogin, dstSrvPwd, dstDbName, withData);
                        break;

                    default:
                        throw new DbBackupException(100, "Unexpected type of database server.");
                }
            }
            catch (DbBackupException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DbBackupException(
                    23, 
                    string.Format("Unable to copy database '{0}' to database '{1}''", srcDbName, dstDbName), 
                    ex);
            }
        }

        /// <summary>
        /// When data is wanted and both server names start with a dot (a local instance such as
        /// .\SQLEXPRESS), the copy is a backup to a temp file followed by a restore. Otherwise
        /// MsCopyProvider copies between two direct connections.
        /// </summary>
        private void MsCopy(
            string  srcDbName,
            string  dstSrv,
            string  dstSrvLogin,
            string  dstSrvPwd,
            string  dstDbName,
            bool    withData,
            bool    copyIFLoginsExist)
        {
            // for a local working copy creation a backup and restore is used
            if (withData && m_server.StartsWith(".") && dstSrv.StartsWith("."))
            {
                // client part

                // save source database to the temp file
                string tempPath = Path.Combine(PSAConfig.ProductDumpTempDirectory, Path.GetRandomFileName());
                try
                {
                    // The backup still uses the source settings; the fields are then overwritten,
                    // so MsRestore and every later call on this instance target the destination
                    // server.
                    MsBackup(srcDbName, tempPath);

                    // server part

                    /*
                     * server params replacement
                     */
                    m_server        = dstSrv;
                    m_serverLogin   = dstSrvLogin;
                    m_serverPass    = dstSrvPwd;

                    /*
                     * restore from dump :)
                     */
                    MsRestore(dstDbName, tempPath, -1, -1, false);
                }
                finally
                {
                    try
                    {
                        // The temp dump is removed whether or not the restore succeeded; a failed
                        // delete is only logged.
                        File.Delete(tempPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogType.LOG_ERR, ex);
                    }
                }
            }
            // remote backup creation
            else
            {
                // Unlike MsConnectionString, this connection opens directly in the source
                // database.
                SqlConnectionStringBuilder connectionStr = new SqlConnectionStringBuilder();

                connectionStr.DataSource                = m_server;
                connectionStr.UserID                    = m_serverLogin;
                connectionStr.Password                  = m_serverPass;
                connectionStr.InitialCatalog            = srcDbName;
                connectionStr.ConnectTimeout            = getConnectionTimeout();
                connectionStr.MaxPoolSize               = 1000;
                // PersistSecurityInfo keeps the password readable in the connection's
                // ConnectionString after it opens.
                connectionStr.PersistSecurityInfo       = true;
                connectionStr.TrustServerCertificate    = true;

                using (SqlConnection srcConnection = new SqlConnection(connectionStr.ConnectionString))
                {
                    SqlConnectionStringBuilder dstConnectionStr = new SqlConnectionStringBuilder();

                    dstConnectionStr.DataSource                  = dstSrv;
                    dstConnectionStr.UserID                      = dstSrvLogin;
                    dstConnectionStr.Password                    = dstSrvPwd;
                    dstConnectionStr.InitialCatalog              = dstDbName;
                    dstConnectionStr.ConnectTimeout              = getConnectionTimeout();
                    dstConnectionStr.PersistSecurityInfo         = true;
                    dstConnectionStr.TrustServerCertificate      = true;

                    using (SqlConnection dstConnection = new SqlConnection(dstConnectionStr.ConnectionString))
                    {
                        // Disposing the provider and then both connections releases them even when
                        // the copy throws.
                        using (MsCopyProvider provider = new MsCopyProvider(srcConnection, dstConnection))
                        {
                            provider.Copy(withData, copyIFLoginsExist);
                        }
                    }
                }
            }
        }

        private void MyCopy(
            string  srcDbName,
            string  dstSrv,
            int?    dstPort,
            string  dstSrvLogin,
            string  dstSrvPwd,
            string  dstDbName,
            bool    withData)
        {
            // The source settings come from this instance; the destination is passed to Copy.
            MyCopyProvider myCopy = new MyCopyProvider(m_server, m_port, m_serverLogin, m_serverPass, srcDbName);
            myCopy.Copy(dstSrv, dstPort, dstSrvLogin, dstSrvPwd, dstDbName, withData);
        }
        #endregion

        #region Check routines
        /// <summary>
        /// A path that does not start with \\ returns at once without any check. Otherwise it
        /// connects to the share, even without a user name, creates a randomly named folder and an
        /// empty file in it, and removes both; each failing step throws code 21 with its own
        /// message.
        /// </summary>
        private static void CheckNetworkSettings(string netDir, string netUser, string netPass)
        {
            if (!netDir.StartsWith(@"\\"))
            {
                return;
            }

            RemoteWinConnection connection = null;
            try
            {
                // establish connection
                try
                {
                    // Unlike Backup and Restore, the share is always mapped here, so the given
                    // credentials are what gets tested.
                    connection = new RemoteWinConnection();
                    connection.ConnectToNetworkResource(
                        GetWinHostName(netDir),
                        new RemoteWinConnection.ConnectionParameters(netUser, netPass));
                }
                catch (Exception ex)
                {
                    throw new DbBackupException(21, "Unable to connect to the network share", ex);
                }

                // check permission to create directory
                string testDir = Path.Combine(netDir, Guid.NewGuid().ToString("N"));
                // The random folder name keeps the check from clashing with existing folders on
                // the share.
                try
                {
                    Directory.CreateDirectory(testDir);
                }
                catch (Exception ex)
                {
                    throw new DbBackupException(21, "Unable to create directory in the network share", ex);
                }

                // check permission to create files
                try
                {
                    // The empty using closes the file handle at once, so the recursive delete
                    // below is not blocked by an open file.
                    using (File.Create(Path.Combine(testDir, Guid.NewGuid().ToString("N")))) { }
                }
                catch (Exception ex)
                {
                    throw new DbBackupException(21, "Unable to create file in a directory of the network share", ex);
                }
                finally
                {
                    // remove all created files and directories.
                    try
                    {
                        // Runs even if file creation failed, removing the test folder and anything
                        // in it; errors are only logged so they do not replace the exception being
                        // thrown.
                        Directory.Delete(testDir, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogType.LOG_ERR, ex);
                    }
                }
            }
            finally
            {
                try
                {
                    if (connection != null)
                    {
                        connection.CancelNetworkConnection();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogType.LOG_ERR, ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// Static help text printed for no arguments or --help; option names changed in Main need
        /// matching changes here.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("Usage: dbbackup <command> [OPTIONS]");
            Console.WriteLine("");
            Console.WriteLine("Commands:");
            Console.WriteLine("");
            Console.WriteLine("--backup - backup database");
            Console.WriteLine("  -server=server");
            Console.WriteLine("  -server-type=mysql|mssql");
            Console.WriteLine("  [-port=port]");
            Console.WriteLine("  -server-login=login");
            Console.WriteLine("  -server-pwd=pwd");
            Console.WriteLine("  -database=database");
            Console.WriteLine("  -backup-path=path");
            Console.WriteLine("  [-temp-dir=dir]");
            Console.WriteLine("  [-net-dir=dir]");
            Console.WriteLine("  [-net-user=user]");
            Console.WriteLine("  [-net-pwd=pwd]");
            Console.WriteLine("");

            Console.WriteLine("--restore - restore database");
            Console.WriteLine("  -server=server");
            Console.WriteLine("  -server-type=mysql|mssql");
            Console.WriteLine("  [-port=port]");
            Console.WriteLine("  -server-login=login");
            Console.WriteLine("  -server-pwd=pwd");
            Console.WriteLine("  -database=database");
            Console.WriteLine("  -backup-path=path");
            Console.WriteLine("  [-temp-dir=dir]");
            Console.WriteLine("  [-net-dir=dir]");
            Console.WriteLine("  [-net-user=user]");
            Console.WriteLine("  [-net-pwd=pwd]");
            Console.WriteLine("  [-max-file-size=file_size]");
            Console.WriteLine("  [-max-log-size=log_size]");
            Console.WriteLine("");

            Console.WriteLine("--check-orphaned-users");
            Console.WriteLine("  -server=server");
            Console.WriteLine("  -server-login=login");
            Console.WriteLine("  -server-pwd=pwd");
            Console.WriteLine("  -database=database");
            Console.WriteLine("");

            Console.WriteLine("--repair-orphaned-user");
            Console.WriteLine("  -server=server");
            Console.WriteLine("  -server-login=login");
            Console.WriteLine("  -server-pwd=pwd");
            Console.WriteLine("  -database=database");
            Console.WriteLine("  -db-user-user");
            Console.WriteLine("");

            Console.WriteLine("--copy - copy database");
            Console.WriteLine("  -src-server=server");
            Console.WriteLine("  -server-type=mysql|mssql");
            Console.WriteLine("  [-src-port=port]");
            Console.WriteLine("  -src-server-login=login");
            Console.WriteLine("  -src-server-pwd=pwd");
            Console.WriteLine("  -src-database=database");
            Console.WriteLine("  -dst-server=server");
            Console.WriteLine("  [-dst-port=port]");
            Console.WriteLine("  -dst-server-login=login");
            Console.WriteLine("  -dst-server-pwd=pwd");
            Console.WriteLine("  -dst-database=database");
            Console.WriteLine("  -with-data");
            Console.WriteLine("");

            Console.WriteLine("--help - display this information");
        }
    }
}
