/*
 * Helpers for SQL Server host names and server queries. They recognise and normalise local host
 * names, check whether the server lists a database file path, and read the instance name and
 * product version. The query helpers run on an already opened SqlConnection supplied by the
 * caller.
 */
using System;
using System.Text;

using System.Data.SqlClient;

namespace ixvarel
{
    public class SqlUtils
    {
        public static bool IsLocalhostMSSQL(string hostName)
        {
            // Reduces a server string to its host part, so SRV\INST,1433 becomes SRV. A dot, an
            // empty host or (local) count as local before ConnectionParameters.IsLocalhost is
            // asked.
            string host = (hostName.IndexOf('\\') > -1) ? hostName.Substring(0, hostName.IndexOf('\\')) : hostName;
            if (host.Contains(","))
                host = host.Substring(0, host.IndexOf(','));
            if (host == "." || host == "" || String.Compare(host, "(local)", true) == 0)
                return true;
            return ConnectionParameters.IsLocalhost(host);
        }

        public static string PrepareMsSqlHostName(string hostName)
        {
            if (hostName == null || hostName == "")
                hostName = "localhost";
            // A name starting with a backslash, such as \SQLEXPRESS, gets a leading dot; null or
            // empty becomes localhost.
            if (hostName.IndexOf('\\') == 0)
                hostName = "." + hostName;
            return hostName;
        }

        public static bool IsFileExistsInRemoteSql(SqlConnection con, string path, bool useMssql2kCompatibilityMode)
        {
            SqlCommand cmd = con.CreateCommand();
            // Compatibility mode queries the older sysaltfiles catalog instead of
            // sys.master_files. The path is bound as an NVarChar(260) parameter, and any returned
            // row yields true.
            if (useMssql2kCompatibilityMode)
            {
                cmd.CommandText = string.Format("select name from master.dbo.sysaltfiles where filename = @path", path);
            }
            else
            {
                cmd.CommandText = string.Format("select name from master.sys.master_files where physical_name = @path", path);
            }
            cmd.Parameters.Add("path", System.Data.SqlDbType.NVarChar, 260).Value = path;

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// Keeps the value from the last row read. SERVERPROPERTY('InstanceName') is NULL for a
        /// default instance, so null is returned there.
        /// </summary>
        public static string GetMsSqlInstanceName(SqlConnection con)
        {
            string instanceName = null;
			SqlCommand execCmd = new SqlCommand("SELECT SERVERPROPERTY('InstanceName')", con);
			SqlDataReader dataReader = execCmd.ExecuteReader();
			while (dataReader.Read())
			{
                instanceName = dataReader.IsDBNull(0) ? null : dataReader.GetString(0);
			}
            dataReader.Close();
            return instanceName;
        }

        public static string GetMsSqlVersion(SqlConnection con)
        {
            string sqlVersion = null;
			SqlCommand execCmd = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", con);
			SqlDataReader dataReader = execCmd.ExecuteReader();
			while (dataReader.Read())
			{
                sqlVersion = dataReader.IsDBNull(0) ? null : dataReader.GetString(0);
			}
            dataReader.Close();
            return sqlVersion;
        }

        public static string FixPathStructure(string path)
        {
            if (path == null)
                return null;
            // Replacement is left to right and non-overlapping, so two backslashes become one and
            // three become two.
            return path.Replace("\\\\", "\\");
        }
    }
}
