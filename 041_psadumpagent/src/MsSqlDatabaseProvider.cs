/*
 * Dumps one MS SQL database into a file in a local folder, hands it to the agent's content and
 * deletes the file afterwards, even on failure. dumpToFile picks a native backup or a script from
 * the dump format, whether the server is on this machine, and whether both share folders are set.
 * It opens its connection on master: a native dump runs BACKUP DATABASE there, while a script
 * switches into the database first. The script reads the file list, tables, columns and rows of
 * that database through the helpers below, and literal renders each value.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using ixvarel;
using psadumpschema;
using psadumpschema.Types;

namespace psadumpagent
{
	/// <summary>
	/// MS SQL Server databases, through System.Data.SqlClient: a native backup (BACKUP DATABASE
	/// into the file on this machine's server, or into the server's temporary backup folder
	/// (db_server_temp_backup_dir) and copied from the same folder as this machine sees it
	/// (db_server_network_backup_dir)), or a T-SQL script of the database, its tables and their
	/// rows, in big-endian UTF-16, batches ended by GO lines.
	/// </summary>
	public class MsSqlDatabaseProvider : DatabaseProvider
	{
		/// <summary>
		/// writeScript writes a GO after every 100th INSERT of a table and one more after the
		/// table; e.g. 250 rows get GO after rows 100 and 200 and then at the end.
		/// </summary>
		private const int RowsInBatch = 100;

		/// <summary>
		/// The tables argument of dump is never passed on, so a script always holds every base
		/// table.
		/// </summary>
		public override bool CanFilterTables
		{
			get { return false; }
		}

		/// <summary>
		/// Names only, without the schema, in schema then name order, so two schemas with the same
		/// table name give that name twice.
		/// </summary>
		public override List<string> GetTables(string databaseName, DbServer dbServer)
		{
			using (SqlConnection connection = connect(dbServer, databaseName))
				return getTables(connection).Select(t => t.Item2).ToList();
		}

		/// <summary>
		/// addDumpToContent runs before the finally block deletes the file, so it must have taken
		/// what it needs from it by then; the file is deleted whether the dump succeeds or throws.
		/// </summary>
		public override void dump(PsaDumpagent agent, Database database, List<string> tables, DbServer dbServer,
			Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string localDumpFolder)
		{
			string dumpFile = getDumpFileName(localDumpFolder, database, "msdp-d-dump");
			try
			{
				CidType cidType = dumpToFile(agent.DumpEnv, database, dbServer, dbServerParameters, dumpParams, dumpFile);
				addDumpToContent(agent, database, cidType, dumpFile);
			}
			finally
			{
				FileUtils.TryDeleteFile(dumpFile);
			}
		}

		/// <summary>
		/// Dumps the database into file in the format of the parameters: native, native only from
		/// this machine's server, native where possible (else the script), or the script. Returns
		/// the kind of dump made.
		/// </summary>
		public CidType dumpToFile(DumpEnv env, Database database, DbServer dbServer, Dictionary<string, string> parameters,
			DumpParams dumpParams, string file)
		{
			// local decides both whether a native dump needs the share folders and where the
			// server writes the backup.
			bool local = SqlUtils.IsLocalhostMSSQL(dbServer.host);
			bool native;
			// Any format not named below is native only: a remote server without both share
			// folders throws instead of falling back to a script.
			switch (dumpParams.m_msSqlDumpFormat)
			{
				case DumpMsSqlFormat.NativeOnlyLocal:
					if (!local)
						throw new BUException(string.Format("The MS SQL server '{0}' is not on this machine: its database '{1}' cannot be dumped natively", dbServer.host, database.name));
					native = true;
					break;
				case DumpMsSqlFormat.NativeIfPossible:
					// e.g. a remote server with only db_server_temp_backup_dir set gives false, so
					// a script is written.
					native = local || isNetworkShareDefined(parameters);
					break;
				case DumpMsSqlFormat.SqlScript:
					native = false;
					break;
				default:
					if (!local && !isNetworkShareDefined(parameters))
						throw new BUException("MS SQL server backup settings are not defined.");
					native = true;
					break;
			}

			env.addDebug(string.Format("Dump MS SQL database '{0}' of '{1}' {2}", database.name, dbServer.host, native ? "natively" : "as a script"));
			// master is opened first because BACKUP DATABASE names its database itself; the
			// script's queries read the current database, hence the ChangeDatabase before it.
			using (SqlConnection connection = connect(dbServer, "master"))
			{
				if (native)
				{
					dumpNative(connection, database.name, local, parameters, file);
					return CidType.CID_TYPE_MSSQLDB_NATIVE;
				}
				connection.ChangeDatabase(database.name);
				// false overwrites any file already there.
				using (StreamWriter writer = new StreamWriter(file, false, System.Text.Encoding.BigEndianUnicode))
					writeScript(connection, database.name, writer);
				return CidType.CID_TYPE_MSSQLDB_META;
			}
		}

		/// <summary>
		/// Both must be non-empty, since dumpNative reads the two keys by indexer and would throw
		/// on a missing one.
		/// </summary>
		public bool isNetworkShareDefined(Dictionary<string, string> parameters)
		{
			return !string.IsNullOrEmpty(getParameterValue("db_server_network_backup_dir", parameters))
				&& !string.IsNullOrEmpty(getParameterValue("db_server_temp_backup_dir", parameters));
		}

		/// <summary>
		/// A null dictionary or a missing key gives null.
		/// </summary>
		public string getParameterValue(string name, Dictionary<string, string> parameters)
		{
			string value;
			return parameters != null && parameters.TryGetValue(name, out value) ? value : null;
		}

		private static SqlConnection connect(DbServer dbServer, string database)
		{
			SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
			// An empty port or "0" leaves the host alone; otherwise SqlClient's "host,port" form
			// is built, e.g. db1 and 1433 give "db1,1433" before PrepareMsSqlHostName.
			connectionString.DataSource = SqlUtils.PrepareMsSqlHostName(string.IsNullOrEmpty(dbServer.port) || dbServer.port == "0"
				? dbServer.host : dbServer.host + "," + dbServer.port);
			connectionString.InitialCatalog = database;
			connectionString.UserID = dbServer.dbAdmin.name;
			connectionString.Password = getAdminPassword(dbServer);
			connectionString.ConnectTimeout = CommonEnv.getADOConnectionTimeout();
			connectionString.ApplicationName = "Zalnotor backup";
			SqlConnection connection = new SqlConnection(connectionString.ToString());
			connection.Open();
			return connection;
		}

		private static void dumpNative(SqlConnection connection, string databaseName, bool local, Dictionary<string, string> parameters, string file)
		{
			// A local server writes straight to the full path of file; a remote one writes a
			// random name into its temp folder, a path as the server sees it, and the same file
			// name is later read from the network folder.
			string serverFile = local ? Path.GetFullPath(file)
				: Path.Combine(parameters["db_server_temp_backup_dir"], Path.GetRandomFileName());
			// The name cannot be a parameter, so it is bracketed with ] doubled; the path is a
			// parameter. COPY_ONLY keeps the backup out of the database's backup sequence and INIT
			// overwrites any backup sets already in that file.
			SqlCommand command = new SqlCommand("BACKUP DATABASE [" + databaseName.Replace("]", "]]") + "] TO DISK = @file WITH COPY_ONLY, INIT", connection);
			command.Parameters.AddWithValue("@file", serverFile);
			command.CommandTimeout = CommonEnv.getADOCommandTimeout();
			command.ExecuteNonQuery();
			if (!local)
			{
				string shared = Path.Combine(parameters["db_server_network_backup_dir"], Path.GetFileName(serverFile));
				// The local file is overwritten, then the copy on the share is removed.
				File.Copy(shared, file, true);
				FileUtils.TryDeleteFile(shared);
			}
		}

		private static List<Tuple<string, string>> getTables(SqlConnection connection)
		{
			List<Tuple<string, string>> tables = new List<Tuple<string, string>>();
			// Views are left out.
			SqlCommand command = new SqlCommand("SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_SCHEMA, TABLE_NAME", connection);
			using (SqlDataReader reader = command.ExecuteReader())
				while (reader.Read())
					tables.Add(Tuple.Create(reader.GetString(0), reader.GetString(1)));
			return tables;
		}

		/// <summary>
		/// e.g. a]b becomes [a]]b].
		/// </summary>
		private static string quote(string identifier)
		{
			return "[" + identifier.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// CREATE DATABASE with its files (the paths that a restore moves), then each table's
		/// CREATE TABLE and its rows as INSERTs.
		/// </summary>
		private static void writeScript(SqlConnection connection, string databaseName, StreamWriter writer)
		{
			// A file of type 1 in sys.database_files is a log file and goes after LOG ON; every
			// other type is listed as data.
			List<string> data = new List<string>(), log = new List<string>();
			SqlCommand files = new SqlCommand("SELECT name, physical_name, type FROM sys.database_files", connection);
			using (SqlDataReader reader = files.ExecuteReader())
				while (reader.Read())
					(Convert.ToInt32(reader[2]) == 1 ? log : data).Add(string.Format("(NAME = N'{0}', FILENAME = N'{1}')",
						reader.GetString(0).Replace("'", "''"), reader.GetString(1).Replace("'", "''")));
			writer.WriteLine("CREATE DATABASE {0} ON {1} LOG ON {2}", quote(databaseName), string.Join(", ", data), string.Join(", ", log));
			writer.WriteLine("GO");
			writer.WriteLine("USE {0}", quote(databaseName));
			writer.WriteLine("GO");

			foreach (Tuple<string, string> table in getTables(connection))
			{
				// e.g. [dbo].[Users].
				string name = quote(table.Item1) + "." + quote(table.Item2);
				List<string> columns = new List<string>();
				SqlCommand columnsCommand = new SqlCommand("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE " +
					"FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION", connection);
				columnsCommand.Parameters.AddWithValue("@schema", table.Item1);
				columnsCommand.Parameters.AddWithValue("@table", table.Item2);
				using (SqlDataReader reader = columnsCommand.ExecuteReader())
					while (reader.Read())
					{
						string type = reader.GetString(1);
						// A length of -1 becomes max, e.g. nvarchar(max), else the length is kept,
						// e.g. nvarchar(50); decimal and numeric without a length get precision
						// and scale, e.g. decimal(10, 2); other types get no size.
						if (!reader.IsDBNull(2))
							type += "(" + (Convert.ToInt32(reader[2]) < 0 ? "max" : reader[2].ToString()) + ")";
						else if (type == "decimal" || type == "numeric")
							type += string.Format("({0}, {1})", reader[3], reader[4]);
						columns.Add(string.Format("{0} {1} {2}", quote(reader.GetString(0)), type, reader.GetString(5) == "YES" ? "NULL" : "NOT NULL"));
					}
				writer.WriteLine("CREATE TABLE {0} ({1})", name, string.Join(", ", columns));
				writer.WriteLine("GO");

				// The long command timeout is set here because one SELECT reads a whole table.
				SqlCommand rows = new SqlCommand("SELECT * FROM " + name, connection);
				rows.CommandTimeout = CommonEnv.getADOCommandTimeout();
				using (SqlDataReader reader = rows.ExecuteReader())
				{
					// The column list is built once from the reader, so every INSERT of a table
					// names the same columns in the same order.
					string columnList = string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => quote(reader.GetName(i))));
					for (int count = 1; reader.Read(); count++)
					{
						writer.WriteLine("INSERT INTO {0} ({1}) VALUES ({2})", name, columnList,
							string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => literal(reader.GetValue(i)))));
						if (count % RowsInBatch == 0)
							writer.WriteLine("GO");
					}
				}
				// Closes the last batch of the table; a table of exactly 100 rows thus gets two GO
				// lines in a row.
				writer.WriteLine("GO");
			}
		}

		/// <summary>
		/// e.g. bytes 0A FF give 0x0AFF, true gives 1, O'Brien gives N'O''Brien'; invariant culture
		/// keeps 1.5 as 1.5 and DateTime to milliseconds in ISO form.
		/// </summary>
		private static string literal(object value)
		{
			if (value == null || value is DBNull)
				return "NULL";
			if (value is byte[])
				return "0x" + BitConverter.ToString((byte[])value).Replace("-", string.Empty);
			if (value is bool)
				return (bool)value ? "1" : "0";
			if (value is DateTime)
				return "'" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
			if (value is string || value is Guid || value is DateTimeOffset || value is TimeSpan)
				return "N'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
