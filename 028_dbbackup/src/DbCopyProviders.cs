using System;
using System.Collections.Specialized;
using System.Data.Common;
using System.Text;
using System.IO;
using psacommon;
using psaobsolete;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace dbbackup
{
    /// <summary>
    /// Copies SQL database (schema and data) from one server to another
    /// </summary>
    internal class MsCopyProvider : IDisposable
    {
        /// <summary>
        /// Source SQL Server connection SMO object
        /// </summary>
        private ServerConnection m_srcSmoConn = null;
        /// <summary>
        /// Source SQL Server connection SMO server object
        /// </summary>
        private Server m_srcServer = null;
        /// <summary>
        /// Source SQL Server connection SMO database object
        /// </summary>
        private Database m_srcDatabase = null;
        /// <summary>
        /// Destination SQL Server connection object
        /// </summary>
        private SqlConnection m_dstConn = null;
        /// <summary>
        /// Destination SQL Server connection SMO object
        /// </summary>
        private ServerConnection m_dstSmoConn = null;
        /// <summary>
        /// Destination SQL Server connection SMO server object
        /// </summary>
        private Server m_dstServer = null;
        /// <summary>
        /// Destination SQL Server connection SMO database object
        /// </summary>
        private Database m_dstDatabase = null;
        /// <summary>
        /// SMO structure transfer provider
        /// </summary>
        private Transfer m_transfer = null;
        /// <summary>
        /// List of users on source server
        /// </summary>
        private StringCollection m_users = null;
        /// <summary>
        /// SQL command for db structure creation
        /// </summary>
        private SqlCommand m_command = null;

        /// <summary>
        /// Creates MS copy provider
        /// </summary>
        /// <param name="srcConn">Source database connection</param>
        /// <param name="dstConn">Destination database connection</param>
        public MsCopyProvider(SqlConnection srcConn, SqlConnection dstConn)
        { 
            // Open connections
            srcConn.Open(); dstConn.Open();
            // Create SMO connections and related wrappers
            m_srcSmoConn = new ServerConnection(new Microsoft.Data.SqlClient.SqlConnection(srcConn.ConnectionString));
            m_srcServer = new Server(m_srcSmoConn);
            // The source database is the one named by the connection's Database property; the
            // destination is looked up the same way.
            m_srcDatabase = m_srcServer.Databases[srcConn.Database];
            m_dstConn = dstConn;
            m_dstSmoConn = new ServerConnection(new Microsoft.Data.SqlClient.SqlConnection(m_dstConn.ConnectionString));
            m_dstServer = new Server(m_dstSmoConn);
            m_dstDatabase = m_dstServer.Databases[m_dstConn.Database];
            // Create provider
            m_transfer = new Transfer(m_srcDatabase);
            m_transfer.CopyAllObjects = false;
            m_transfer.CopyAllUsers = false;
            m_transfer.CopyAllRoles = true;
            // Schemas stay off here so the drop pass scripts no schema drops; CopyObjects switches
            // them on once ConvertUsersToSchemas has created them.
            m_transfer.CopyAllSchemas = false;
            m_transfer.CopyAllTables = true;
            m_transfer.CopyAllViews = true;
            m_transfer.CopyAllStoredProcedures = true;
            m_transfer.CopyAllDatabaseTriggers = true;
            m_transfer.CopyAllRules = true;
            m_transfer.CopyAllUserDefinedAggregates = true;
            m_transfer.CopyAllUserDefinedDataTypes = true;
            m_transfer.CopyAllUserDefinedFunctions = true;
            m_transfer.CopyAllUserDefinedTableTypes = true;
            m_transfer.CopyAllUserDefinedTypes = true;
            m_transfer.CopyAllDefaults = true;
            m_transfer.CopyAllXmlSchemaCollections = true;
            m_transfer.CopyAllFullTextCatalogs = true;

            // Set transfer provider settings
            m_transfer.Options.IncludeIfNotExists = true;
            m_transfer.Options.ScriptSchema = true;
            // Dependencies are scripted along with each object and ordered before it, so
            // referenced objects are created first.
            m_transfer.Options.WithDependencies = true;
            m_transfer.Options.Permissions = true;
            m_transfer.Options.IncludeDatabaseRoleMemberships = true;
            m_transfer.Options.ExtendedProperties = true;
            m_transfer.Options.Indexes = true;
            m_transfer.Options.FullTextIndexes = true;
            m_transfer.Options.DriAll = true;
            // Constraints are created WITH NOCHECK, so rows already present are not revalidated
            // when the constraint is added.
            m_transfer.Options.DriWithNoCheck = true;
            m_transfer.Options.Bindings = true;
            m_transfer.Options.Default = true;
            m_transfer.Options.PrimaryObject = true;
            m_transfer.Options.SchemaQualify = true;
            m_transfer.Options.SchemaQualifyForeignKeysReferences = true;
            m_transfer.Options.ExtendedProperties = true;

            // One command on the destination connection is reused for every batch, and every batch
            // shares this timeout.
            m_command = new SqlCommand();
            m_command.Connection = m_dstConn;
            m_command.CommandTimeout = DbBackupManager.getCommandTimeout();
        }

        /// <summary>
        /// MsCopyProvider destructor
        /// </summary>
        ~MsCopyProvider()
        {
            // Destructor made for safety consideration, it calls Dispose
            Dispose(false);
        }

        /// <summary>
        /// Dispose method implementation
        /// </summary>
        /// <param name="disposing">Specifies if Dispose was called from destructor</param>
        void Dispose(bool disposing)
        {
            // The disposing is an indicator of outer call...
            if (disposing == true)
            {
                // Closes SMO connections
                if ((m_srcSmoConn != null) && m_srcSmoConn.IsOpen) m_srcSmoConn.Disconnect();
                if ((m_dstSmoConn != null) && m_dstSmoConn.IsOpen) m_dstSmoConn.Disconnect();
            }
        }

        /// <summary>
        /// Implements dispose method of IDisposable interface
        /// </summary>
        public void Dispose()
        {
            // The disposing=true is identifier of the Dispose call from an outer code
            Dispose(true);
        }

        /// <summary>
        /// Transfers source database structure and data to empty destination database.
        /// </summary>
        /// <param name="withData">Specifies if source database data should be transfare</param>
        /// <param name="copyIFLoginsExist">Specifies if require IF LOGINS EXIST condition while user creation</param>
        public void Copy(bool withData, bool copyIFLoginsExist)
        {
            // Prepare script options on destination server
            setTargetVersion(m_transfer.Options);
            // Copy structure (drop objects, create users, create objects)
            this.DropObjects();
            if (!copyIFLoginsExist)
            {
                // Convert users to roles if IF LOGINS EXIST is not supported
                this.ConvertUsersToRoles();
            }
            else 
            { 
                // Copy users...
                this.CopyUsers();
            }
            // Each schema is owned by the principal with the user's name, so this must run after
            // CopyUsers or ConvertUsersToRoles has made that principal exist on the destination.
            this.ConvertUsersToSchemas();
            this.CopyObjects(withData);
        }

        /// <summary>
        /// Generates drop script for all database objects...
        /// </summary>
        void DropObjects()
        {
            // Specify options
            m_transfer.Options.ScriptData = false;
            // Together with IncludeIfNotExists, drops are scripted conditionally, so objects
            // missing on the destination do not fail the pass.
            m_transfer.Options.ScriptDrops = true;
            // Each pass gets its own random file in the private temp directory, so the drop script
            // and the create script never share a file.
            m_transfer.Options.FileName = Path.Combine(PSAConfig.ProductPrivateTempDirectory, Path.GetRandomFileName());
            m_transfer.Options.ToFileOnly = true;
            // Transfer objects...
            this.TransferObjects();
        }

        /// <summary>
        /// Copies users
        /// </summary>
        void CopyUsers()
        {
            UserCollection targetUsers = m_dstDatabase.Users;
            // Enumerate source users
            foreach (User srcUser in m_srcDatabase.Users)
            {
                // System users and users already present on the destination are skipped, so
                // rerunning does not try to create duplicates.
                if (!srcUser.IsSystemObject && !targetUsers.Contains(srcUser.Name))
                {
                    // Check if target server contains login
                    if (!m_dstServer.Logins.Contains(srcUser.Login))
                    {
                        // Code 23 is also used for failed SQL commands in ExecuteScript.
                        throw new DbBackupException(23, "Destination server does not have required login.");
                    }
                    // Create new user...
                    User targetUser = new User(m_dstDatabase, srcUser.Name);
                    targetUser.Login = srcUser.Login;
                    // Default schema is copied only when the source major version is above
                    // SQL2000.
                    if (m_srcServer.VersionMajor > (int)SQLVersion.SQL2000) targetUser.DefaultSchema = srcUser.DefaultSchema;
                    // The user must exist before role membership can be added.
                    targetUser.Create();
                    // Add user roles ...
                    foreach (string rolename in srcUser.EnumRoles()) targetUser.AddToRole(rolename);
                }
            }
        }

        /// <summary>
        /// Converts users enlisted on source server into database roles on destination server
        /// </summary>
        void ConvertUsersToRoles()
        {
            UserCollection targetUsers = m_dstDatabase.Users;
            DatabaseRoleCollection targetRoles = m_dstDatabase.Roles;
            // Enumerate source users
            foreach (string username in this.getUsers())
            {
                // If database has not such user or role, create new role with identical name...
                if (!targetUsers.Contains(username) && !targetRoles.Contains(username))
                {
                    // A role named after the user stands in for it, so the schema of the same name
                    // can still be given an owner.
                    DatabaseRole newrole = new DatabaseRole(m_dstDatabase, username);
                    newrole.Create();
                    // Membership in db_owner is added only when that role exists on the
                    // destination; otherwise the role has no membership.
                    if (targetRoles.Contains("db_owner")) targetRoles["db_owner"].AddMember(username);
                }
            }
        }

        /// <summary>
        /// Converts users on source server to schemas on destination server
        /// </summary>
        void ConvertUsersToSchemas()
        {
            SchemaCollection targetSchemas = m_dstDatabase.Schemas;
            // Enumerate source users
            foreach (string username in this.getUsers())
            {
                // If database has no such schema, create new schema with identical name owned by the user...
                if (!targetSchemas.Contains(username))
                {
                    Schema newschema = new Schema(m_dstDatabase, username);
                    newschema.Owner = username;
                    newschema.Create();
                }
            }
        }
        
        /// <summary>
        /// Creates scripts for and applies object transfer.
        /// Does not transfer users and roles.
        /// </summary>
        /// <param name="withData">Specifies if data should be transferred too</param>
        void CopyObjects(bool withData)
        {
            // Enable transfer for schemas
            m_transfer.CopyAllSchemas = true;
            // Specify options
            m_transfer.Options.ScriptData = withData;
            m_transfer.Options.ScriptDrops = false;
            m_transfer.Options.FileName = Path.Combine(PSAConfig.ProductPrivateTempDirectory, Path.GetRandomFileName());
            m_transfer.Options.ToFileOnly = true;
            // Transfer objects...
            this.TransferObjects();
        }

        /// <summary>
        /// Generates, applies and destroys script file for given Transfer provider.
        /// </summary>
        void TransferObjects()
        {
            // The temporary script is deleted even when a batch fails. File.Delete does not throw
            // when the file was never written.
            try
            {

                // Generate object creation/drop scripts
                m_transfer.EnumScriptTransfer();
                // Apply transfer scripts...
                this.ExecuteScript("USE [" + m_dstDatabase.Name + "]");
                // The USE batch and all later batches run through the same m_command on one
                // connection, so every batch executes in the destination database.
                using (StreamReader reader = new StreamReader(m_transfer.Options.FileName))
                {
                    string scriptline = null;
                    StringBuilder script = new StringBuilder();
                    // ...while made scripts are plain SQL files, need to find GO statements and parse them for several scripts after 'script buffer execution'
                    while ((scriptline = reader.ReadLine()) != null)
                    {
                        // Batch end
                        if (String.Compare(scriptline.Trim(), "GO", true) == 0)
                        {
                            // GO is a client-side batch separator, not T-SQL, so each batch is
                            // sent on its own. The match trims the line and ignores case, so "go"
                            // matches but "GO 5" is appended as text.
                            ExecuteScript(script.ToString());
                            script.Clear();
                        }
                        else
                        {
                            // Script line reading
                            script.Append(scriptline);
                            // Line breaks are kept so a "--" comment cannot swallow the following
                            // line of the batch.
                            script.Append(System.Environment.NewLine);
                        }
                    }
                    // Script flush
                    if (script.Length > 0) ExecuteScript(script.ToString());
                }
            }
            finally
            {
                // Cleanup temporary file...
                File.Delete(m_transfer.Options.FileName);
            }
        }
        
        /// <summary>
        /// Gets list of users enlisted on source server
        /// </summary>
        /// <returns>List of user names</returns>
        StringCollection getUsers()
        {
            // Lazy initialization while first access
            if (m_users == null)
            {
                // The list is built once from the source and shared by ConvertUsersToRoles and
                // ConvertUsersToSchemas. Objects created on the destination never change it.
                m_users = new StringCollection();
                foreach (User user in m_srcDatabase.Users)
                {
                    if (!user.IsSystemObject) m_users.Add(user.Name);
                }
            }
            return m_users;
        }

        /// <summary>
        /// Prepares script option structure for transfer issues for given destination database
        /// </summary>
        /// <param name="options">Script options</param>
        void setTargetVersion(ScriptingOptions options)
        {
            // Scripts are generated for the destination's version, so they use only syntax that
            // server accepts.
            options.TargetServerVersion = ScriptingOptions.ConvertVersion(m_dstServer.Version);
        }

        /// <summary>
        /// Executes database script passed
        /// </summary>
        /// <param name="script"></param>
        void ExecuteScript(string script)
        {
            // Every batch is written to the log before it runs, including data inserts when data
            // is copied.
            Log.Write(LogType.FILE, script);
            m_command.CommandText = script;
            try
            {
                m_command.ExecuteNonQuery();
            }
            catch (SqlException err)
            {
                // Only SqlException is wrapped as code 23; other exceptions pass through
                // unchanged.
                throw new DbBackupException(23, "SQL command failed", err);
            }
        }
    }

    /// <summary>
    /// Implements my copy provider
    /// </summary>
    internal class MyCopyProvider
    {
        /// <summary>
        /// Arguments passed to mysqldump...
        /// </summary>
        string m_dumpArgs;

        /// <summary>
        /// Creates MyCopyProvider instance
        /// </summary>
        /// <param name="server">Source server</param>
        /// <param name="port">Source server port</param>
        /// <param name="login">Source server login</param>
        /// <param name="pwd">Source server password</param>
        /// <param name="database">Source database</param>
        public MyCopyProvider(string server, int? port, string login, string pwd, string database)
        {
            // -Q quotes identifiers and -R includes stored routines. The "--" ends the options, so
            // a database name starting with a dash is not read as a switch.
            m_dumpArgs = "--defaults-file=" + ExecUtils.escapeCmdArgument(Path.Combine(psa.getInstance()["MYSQL_VAR_D"], "my.ini")) +
                " -Q -R " +
                ExecUtils.escapeCmdArgument("-h" + server) + " " +
                (port == null ? "" : ExecUtils.escapeCmdArgument("-P" + port) + " ") +
                ExecUtils.escapeCmdArgument("-u" + login) + " " +
                ExecUtils.escapeCmdArgument("-p" + pwd) + " -- " +
                ExecUtils.escapeCmdArgument(database);
        }

        /// <summary>
        /// Copies one my database (including structure and data) to another my database
        /// </summary>
        /// <param name="server">Destination server</param>
        /// <param name="port">Destination server port</param>
        /// <param name="login">Destination server login</param>
        /// <param name="pwd">Destination server password</param>
        /// <param name="database">Destination database</param>
        /// <param name="withData">Specifies if data should be transferred too</param>
        public void Copy(string server, int? port, string login, string pwd, string database, bool withData)
        {
            string cmd = Path.Combine(psa.getInstance()["MYSQL_BIN_D"], "mysqldump");
           
            ExecUtils.ExecResult result = ExecUtils.execExtUtil(cmd, m_dumpArgs.Insert(m_dumpArgs.IndexOf(" -Q -R "), withData ? "" : " -d") +
                " | powershell.exe -NoProfile -Command \"($Input | %{$_}) -replace '/\\*(!|!\\d+\\s)(DEFINER|SQL SECURITY DEFINER)=', '/*DEFINER='\"" +
                " | powershell.exe -NoProfile -Command \"($Input | %{$_}) -replace '\\sDEFINER=.+\\sSQL SECURITY DEFINER\\s', ' '\"" +
                " | powershell.exe -NoProfile -Command \"($Input | %{$_}) -replace '^CREATE\\sDEFINER=.+\\sPROCEDURE\\s', 'CREATE PROCEDURE '\"" +
                " | " + 
                ExecUtils.escapeCmdArgument(Path.Combine(psa.getInstance()["MYSQL_BIN_D"], "mysql")) +
                " --defaults-file=" + ExecUtils.escapeCmdArgument(Path.Combine(psa.getInstance()["MYSQL_VAR_D"], "my.ini")) + " " +
                ExecUtils.escapeCmdArgument("-h" + server) + " " +
                (port == null ? "" : ExecUtils.escapeCmdArgument("-P" + port) + " ") +
                ExecUtils.escapeCmdArgument("-u" + login) + " " +
                ExecUtils.escapeCmdArgument("-p" + pwd) + " -- " +
                ExecUtils.escapeCmdArgument(database));
            if (result.ExitCode != 0)
            {
                throw new Exception(result.OutputString);
            }
        }
    }
}
