/*
 * Checks the dbbackup program's backup, restore and copy commands against a local MariaDB server.
 * It also checks its exit codes for MS SQL commands that cannot connect and for unknown commands.
 * The constructor creates a database user and a source database with three rows through the mysql
 * client as root. Tests run dbbackup as that user into target databases with the same prefix and
 * compare rows read back through mysql. Dispose drops every database with the prefix and then the
 * user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PsaFactory;
using Xunit;

namespace Tests
{
	/// <summary>
	/// dbbackup against the local MariaDB, as a database user of its own whose password holds a
	/// space and both quotes; its databases psa_dbb_&lt;hex&gt;_* are dropped afterwards.
	/// </summary>
	public class DbBackupTests : IDisposable
	{
		/// <summary>
		/// Eight hex digits of a new GUID give each test instance its own user and database names.
		/// </summary>
		readonly string prefix = "psa_dbb_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		/// <summary>
		/// Every test passes this password to dbbackup as a program argument.
		/// </summary>
		const string Password = "p w\"x'y";
		readonly string dir = Programs.TempDir();

		public DbBackupTests()
		{
			// The single quote is doubled inside the SQL literal, giving the same text as
			// Password. The grant escapes the underscores, which a database pattern would
			// otherwise take as any character, so it covers only names made of the prefix, an
			// underscore and more.
			Sql("CREATE USER '" + prefix + "'@'localhost' IDENTIFIED BY 'p w\"x''y';" +
				"GRANT ALL ON `" + prefix.Replace("_", "\\_") + "\\_%`.* TO '" + prefix + "'@'localhost';" +
				"CREATE DATABASE " + prefix + "_src; CREATE TABLE " + prefix + "_src.t (id int PRIMARY KEY, name varchar(20));" +
				"INSERT INTO " + prefix + "_src.t VALUES (1, 'one'), (2, 'two \"2\"'), (3, 'drei');");
		}

		public void Dispose()
		{
			// LIKE reads \_ as a literal underscore; mysql prints one name per line, and each name
			// is quoted with backticks when dropped.
			foreach (string db in Sql("SHOW DATABASES LIKE '" + prefix + "\\_%'").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
				Sql("DROP DATABASE `" + db + "`");
			Sql("DROP USER '" + prefix + "'@'localhost'");
		}

		/// <summary>
		/// Runs SQL as MariaDB's root through the unix socket (as stubs/setup does); rows come back
		/// tab-separated, one a line.
		/// </summary>
		static string Sql(string sql)
		{
			// -N leaves out column names and -B prints plain tab-separated rows, so results
			// compare as text.
			var start = new ProcessStartInfo("mysql", "-N -B") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var p = Process.Start(start))
			{
				p.StandardInput.Write(sql);
				// Closing standard input lets mysql see the end of the script.
				p.StandardInput.Close();
				string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
				p.WaitForExit();
				// Any failing statement fails the test, with mysql's error text as the message.
				Assert.True(p.ExitCode == 0, error);
				return output;
			}
		}

		string Database(string name)
		{
			Sql("CREATE DATABASE " + prefix + "_" + name);
			return prefix + "_" + name;
		}

		(int exitCode, string output) DbBackup(params string[] args)
		{
			return Programs.Run("dbbackup", null, args);
		}

		/// <summary>
		/// Creates the target first, then restores into it the dump at db.sql, which the test must
		/// have written already. Success means exit code 0 and no output.
		/// </summary>
		string Restore(string name, params string[] extra)
		{
			string dst = Database(name);
			var args = new List<string> { "--restore", "-server=localhost", "-server-type=mysql", "-server-login=" + prefix, "-server-pwd=" + Password, "-database=" + dst, "-backup-path=" + Path.Combine(dir, "db.sql") };
			args.AddRange(extra);
			Assert.Equal((0, ""), DbBackup(args.ToArray()));
			return dst;
		}

		[Fact]
		public void BackupRestoredIntoAnotherDatabaseHoldsTheRows()
		{
			string backup = Path.Combine(dir, "db.sql");
			Assert.Equal((0, ""), DbBackup("--backup", "-server=localhost", "-server-type=mysql", "-server-login=" + prefix, "-server-pwd=" + Password, "-database=" + prefix + "_src", "-backup-path=" + backup));
			// The dump holds the rows as INSERT statements for table t.
			Assert.Contains("INSERT INTO `t`", File.ReadAllText(backup));

			string rows = Sql("SELECT * FROM " + prefix + "_src.t");
			// As the panel's backend restores, and as a system user through zalnotor's filemng.
			Assert.Equal(rows, Sql("SELECT * FROM " + Restore("dst") + ".t"));
			Assert.Equal(rows, Sql("SELECT * FROM " + Restore("dstsys", "-sys-user=root") + ".t"));
		}

		[Fact]
		public void CopyTakesTheRowsOnlyWithData()
		{
			string withData = Database("full"), schemaOnly = Database("schema");
			Assert.Equal((0, ""), DbBackup("--copy", "-server-type=mysql", "-src-server=localhost", "-src-server-login=" + prefix, "-src-server-pwd=" + Password, "-src-database=" + prefix + "_src",
				"-dst-server=localhost", "-dst-server-login=" + prefix, "-dst-server-pwd=" + Password, "-dst-database=" + withData, "-with-data"));
			Assert.Equal((0, ""), DbBackup("--copy", "-server-type=mysql", "-src-server=127.0.0.1", "-src-port=3306", "-src-server-login=" + prefix, "-src-server-pwd=" + Password, "-src-database=" + prefix + "_src",
				"-dst-server=127.0.0.1", "-dst-port=3306", "-dst-server-login=" + prefix, "-dst-server-pwd=" + Password, "-dst-database=" + schemaOnly));

			Assert.Equal(Sql("SELECT * FROM " + prefix + "_src.t"), Sql("SELECT * FROM " + withData + ".t"));
			// Without -with-data only the table is created, so it holds 0 rows.
			Assert.Equal("0\n", Sql("SELECT COUNT(*) FROM " + schemaOnly + ".t"));
		}

		[Fact]
		public void RestoreStripsDefinerClauses()
		{
			// A dump made as MariaDB's root: its routine, view and trigger name root as definer,
			// which a user without SUPER may not set.
			File.WriteAllText(Path.Combine(dir, "db.sql"),
				"CREATE TABLE `t` (`id` int);\nDELIMITER ;;\n" +
				"CREATE DEFINER=`root`@`localhost` PROCEDURE `p`()\nBEGIN\nSELECT 1;\nEND ;;\nDELIMITER ;\n" +
				"/*!50001 CREATE ALGORITHM=UNDEFINED */\n/*!50013 DEFINER=`root`@`localhost` SQL SECURITY DEFINER */\n/*!50001 VIEW `v` AS select 1 AS `x` */;\n" +
				"DELIMITER ;;\n/*!50003 CREATE*/ /*!50017 DEFINER=`root`@`localhost`*/ /*!50003 TRIGGER `tr` BEFORE INSERT ON `t` FOR EACH ROW SET NEW.id = NEW.id + 1 */;;\nDELIMITER ;\n");
			// The restore runs as the test's own user, not as MariaDB's root.
			string db = Restore("definer");

			string user = prefix + "@localhost";
			// Each string completes a query on one information_schema table. Each table must hold
			// exactly one row for the database, and its definer must now be the restoring user.
			foreach (string table in new[] { "routines WHERE routine_schema", "views WHERE table_schema", "triggers WHERE trigger_schema" })
				using (IPSARecordset rs = Psafactory.psa.db.query("SELECT definer FROM information_schema." + table + " = '?'", db))
					Assert.True(rs.next() && rs[0] == user && !rs.next(), table);
		}

		[Theory]
		[InlineData(21, "--backup", "-server-type=mssql", "-database=db")]
		[InlineData(23, "--copy", "-server-type=mssql", "-src-database=a", "-dst-server=127.0.0.1,1", "-dst-server-login=sa", "-dst-server-pwd=pw", "-dst-database=b", "-with-data")]
		[InlineData(1, "--check-orphaned-users", "-database=db")]
		public void MsSqlCommandEndsWithItsErrorCodeWhereNoServerListens(int exitCode, params string[] args)
		{
			// Port 1 of this machine: closed. Both forms of the server options are given (--copy
			// reads the -src- ones); the connection times out after 2 s.
			string registry = Programs.Registry("ADOConnectionTimeout", "2");
			// The same server options are appended to every case, whatever the command.
			var all = new List<string>(args) { "-server=127.0.0.1,1", "-server-login=sa", "-server-pwd=pw", "-src-server=127.0.0.1,1", "-src-server-login=sa", "-src-server-pwd=pw", "-backup-path=" + Path.Combine(dir, "db.bak") };
			var result = Programs.Run("dbbackup", registry, all.ToArray());
			// Each command has its own code: 21 for --backup, 23 for --copy and 1 for
			// --check-orphaned-users; the output carries the connection error text.
			Assert.Equal(exitCode, result.exitCode);
			Assert.Contains("SNI", result.output);
		}

		[Fact]
		public void UnknownCommandIsRefused()
		{
			// An unknown command ends with 10 and one line naming it; with no arguments, dbbackup
			// prints the usage text.
			Assert.Equal((10, "Unexpected command --bogus\n"), DbBackup("--bogus"));
			Assert.Contains("--restore - restore database", DbBackup().output);
		}
	}
}
