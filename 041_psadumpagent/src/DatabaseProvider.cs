using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using psadumpschema;
using psadumpschema.Types;
using PsaFactory;

namespace psadumpagent
{
	/// <summary>
	/// Dumps the content of a hosted database into the repository, by the kind of its server.
	/// </summary>
	public abstract class DatabaseProvider
	{
		/// <summary>
		/// Whether dump takes a list of tables (GetTables gives those there are).
		/// </summary>
		public abstract bool CanFilterTables { get; }

		public abstract List<string> GetTables(string databaseName, DbServer dbServer);

		/// <summary>
		/// Dumps the database (only the tables given, all for null) and adds the dump to its
		/// content. localDumpFolder, when given, is where the dump file is made (a folder for the
		/// dumps of a remote server); else a temporary file.
		/// </summary>
		public abstract void dump(PsaDumpagent agent, Database database, List<string> tables, DbServer dbServer,
			Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string localDumpFolder);

		/// <summary>
		/// The server administrator's password: as given when its type is plain, else as the
		/// panel keeps it, encrypted.
		/// </summary>
		protected static string getAdminPassword(DbServer dbServer)
		{
			Password password = dbServer.dbAdmin == null ? null : dbServer.dbAdmin.password;
			if (password == null)
				return null;
			if (password.type != null && password.type.Value == PasswordType.plain)
				return password.Value;
			return Psafactory.psa.DecryptPassword(password.Value);
		}

		protected static string getDumpFileName(string localDumpFolder, Database database, string prefix)
		{
			if (string.IsNullOrEmpty(localDumpFolder))
				return CommonEnv.GetTempFileName(prefix);
			return Path.Combine(localDumpFolder, database.name + "_" + database.id + "_" + Guid.NewGuid().ToString("N"));
		}

		/// <summary>
		/// Packs the dump file into the database's content (the domain's dump counts it in the statistics).
		/// </summary>
		protected static void addDumpToContent(PsaDumpagent agent, Database database, CidType cidType, string dumpFile)
		{
			agent.CreateContentBuilder().AddFileToContent(database, cidType, dumpFile, database, cidType.ToString());
		}
	}

	public static class DatabaseProviders
	{
		public static DatabaseProvider getDatabaseProvider(DbServer dbServer)
		{
			switch (dbServer.type.Value)
			{
				case DatabaseType.MySql:
					return new MySqlDatabaseProvider();
				case DatabaseType.MsSql:
					return new MsSqlDatabaseProvider();
				default:
					throw new BUException(string.Format("Databases of type '{0}' cannot be dumped", dbServer.type));
			}
		}
	}

	/// <summary>
	/// MySQL databases, dumped as SQL by mysqldump (DumpEnv.GetMysqlDumpBinaryPath), the server's
	/// administrator given by --user and the password in MYSQL_PWD.
	/// </summary>
	public class MySqlDatabaseProvider : DatabaseProvider
	{
		public override bool CanFilterTables
		{
			get { return true; }
		}

		public override List<string> GetTables(string databaseName, DbServer dbServer)
		{
			List<string> tables = new List<string>();
			using (psaobsolete.PSAMySQLDatabase db = new psaobsolete.PSAMySQLDatabase(dbServer.host, dbServer.dbAdmin.name, getAdminPassword(dbServer), getPort(dbServer)))
			using (psaobsolete.PSAMySQLRecordSet rs = db.query("SHOW TABLES FROM `" + databaseName.Replace("`", "``") + "`"))
				while (rs.next())
					tables.Add(rs[0]);
			return tables;
		}

		private static int getPort(DbServer dbServer)
		{
			return string.IsNullOrEmpty(dbServer.port) ? 3306 : int.Parse(dbServer.port, CultureInfo.InvariantCulture);
		}

		public override void dump(PsaDumpagent agent, Database database, List<string> tables, DbServer dbServer,
			Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string localDumpFolder)
		{
			string dumpFile = getDumpFileName(localDumpFolder, database, "mdp-d-sqldump");
			try
			{
				string args = string.Format("--host={0} --port={1} --user={2} --single-transaction --routines --result-file={3} {4}",
					psacommon.ExecUtils.escapeCmdArgument(dbServer.host), getPort(dbServer),
					psacommon.ExecUtils.escapeCmdArgument(dbServer.dbAdmin.name), psacommon.ExecUtils.escapeCmdArgument(dumpFile),
					psacommon.ExecUtils.escapeCmdArgument(database.name));
				if (tables != null)
					foreach (string table in tables)
						args += " " + psacommon.ExecUtils.escapeCmdArgument(table);

				string util = agent.DumpEnv.GetMysqlDumpBinaryPath();
				agent.DumpEnv.addDebug(string.Format("Exec '{0}' '{1}'", util, args));
				Hashtable envs = new Hashtable();
				envs["MYSQL_PWD"] = getAdminPassword(dbServer) ?? string.Empty;
				psacommon.ExecUtils.ExecResult result = psacommon.ExecUtils.execExtUtil(util, args, null, envs);
				if (result.ExitCode != 0)
					throw new UtilExecutionException(string.Format("Error in execute 'mysqldump' for database '{0}':{1}{2}", database.name, Environment.NewLine, result.OutputString));

				addDumpToContent(agent, database, CidType.sqldump, dumpFile);
			}
			finally
			{
				ixvarel.FileUtils.TryDeleteFile(dumpFile);
			}
		}
	}
}
