using System;
using System.IO;
using PsaFactory;
using Xunit;

namespace Tests
{
	/// <summary>
	/// crontabmng as a user runs it, each test with a cron directory and a Task Scheduler stand-in
	/// store of its own (its service stopped at first), on the database of this checkout.
	/// The users are accounts this machine has: nobody and daemon.
	/// </summary>
	public class CrontabmngTests
	{
		readonly string dir = Programs.TempDir();
		readonly string registry;

		public CrontabmngTests()
		{
			var settings = new psaobsolete.psa();
			// The database settings are copied from the panel's own, so the program reads the same
			// database that the tests query directly.
			registry = Programs.Registry("PRODUCT_ROOT_D", settings["PRODUCT_ROOT_D"], "CRON_DIRECTORY", Path.Combine(dir, "cron"),
				"MySQL_DB_HOST", settings["MySQL_DB_HOST"], "MySQL_DB_NAME", settings["MySQL_DB_NAME"],
				"MySQL_DB_LOGIN", settings["MySQL_DB_LOGIN"], "MySQL_DB_PASSWORD", settings["MySQL_DB_PASSWORD"]);
			string key = Path.Combine(registry, "LocalMachine", "software", "stand-ins", "task scheduler");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Store\" type=\"string\">" + WindowsStore + "</value></values>");
		}

		string WindowsStore => Path.Combine(dir, "tasks.xml");

		/// <summary>
		/// Any nonzero exit code fails the test, with the output as the message; tests that expect
		/// another code call Programs.Run directly.
		/// </summary>
		string Run(params string[] args)
		{
			var (code, output) = Programs.Run("crontabmng", registry, args);
			Assert.True(code == 0, output);
			return output;
		}

		string ListFile(string name, string xml)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, "<scheduler>" + xml + "</scheduler>");
			return path;
		}

		/// <summary>
		/// This builds one task that runs /bin/true daily at 01:05; extra adds attributes to the
		/// task element.
		/// </summary>
		static string Task(string id, string extra = "") =>
			"<task id=\"" + id + "\"" + extra + "><item file=\"/bin/true\"/><timestamp kind=\"Daily\" minutes=\"5\" hours=\"1\"/></task>";

		[Fact]
		public void SetThenGetKeepsTheStoredHiddenTasks()
		{
			// A task with a custom attribute is stored as hidden, so get leaves it out.
			Run("set-all", "nobody", ListFile("all.xml", Task("hidden", " custom=\"3\"") + Task("shown")));
			string shown = Run("get", "nobody");
			Assert.Contains("id=\"shown\"", shown);
			Assert.DoesNotContain("id=\"hidden\"", shown);

			// set replaces the shown tasks but keeps the hidden ones: "shown" goes, while "hidden"
			// stays with its custom value.
			Run("set", "nobody", ListFile("new.xml", Task("new")));
			string all = Run("get-all", "nobody");
			Assert.Contains("id=\"new\"", all);
			Assert.Contains("id=\"hidden\"", all);
			Assert.Contains("custom=\"3\"", all);
			Assert.DoesNotContain("id=\"shown\"", all);
		}

		[Fact]
		public void DenyAndAllowDecideWhetherSyncMirrorsTheList()
		{
			Run("set", "nobody", ListFile("list.xml", Task("a")));
			Run("sync");
			// sync stores each task under the name \psa\<user>\<id>, to run as that account.
			Assert.Contains(@"Name=""\psa\nobody\a"" Account=""nobody""", File.ReadAllText(WindowsStore));

			Run("deny", "nobody");
			// deny marks the user's list enabled="false" but keeps its tasks; update then drops
			// them from the store, and after allow, update puts them back.
			Assert.Contains("enabled=\"false\"><task id=\"a\"", Run("get-all", "nobody"));
			Run("update");
			Assert.DoesNotContain(@"\psa\nobody\a", File.ReadAllText(WindowsStore));

			Run("allow", "nobody");
			Run("update");
			Assert.Contains(@"\psa\nobody\a", File.ReadAllText(WindowsStore));
		}

		[Fact]
		public void RefreshTakesWhatWasChangedInTheWindowsScheduler()
		{
			Run("set", "nobody", ListFile("list.xml", Task("a")));
			Run("sync");
			string store = File.ReadAllText(WindowsStore);
			// This disables the task and moves its minute from 5 to 45 in the store, as a change
			// made in the scheduler would.
			File.WriteAllText(WindowsStore, store.Replace("Enabled=\"true\"", "Enabled=\"false\"").Replace("<int>5</int>", "<int>45</int>"));

			// refresh copies both changes back into the user's list.
			Run("refresh", "nobody");
			string all = Run("get-all", "nobody");
			Assert.Contains("<task id=\"a\" description=\"\" email=\"\" enabled=\"false\"", all);
			Assert.Contains("minutes=\"45\" hours=\"1\"", all);
		}

		[Fact]
		public void RenameRemoveAndRemoveAllDropTheLists()
		{
			Run("set", "nobody", ListFile("list.xml", Task("a")));
			// rename moves the list to the other user, and remove empties it; removeall leaves no
			// file in the cron directory.
			Run("rename", "nobody", "daemon");
			Assert.Contains("id=\"a\"", Run("get", "daemon"));
			Assert.DoesNotContain("id=\"a\"", Run("get", "nobody"));

			Run("remove", "daemon");
			Assert.DoesNotContain("id=\"a\"", Run("get", "daemon"));

			Run("set", "nobody", ListFile("list.xml", Task("a")));
			Run("set", "daemon", ListFile("list.xml", Task("b")));
			Run("removeall");
			Assert.Empty(Directory.GetFiles(Path.Combine(dir, "cron")));
		}

		[Fact]
		public void RunTaskGivesTheTaskExitCodeAndOutputAsTheUser()
		{
			string task = ListFile("run.xml", "<task id=\"r\"><item file=\"/bin/sh\" arguments=\"-c &quot;id -un; exit 3&quot;\"/></task>");
			// run_task ends with the task's own exit code, here 3, and the output shows that the
			// command ran as nobody.
			var (code, output) = Programs.Run("crontabmng", registry, "run_task", "nobody", task);
			Assert.Equal(3, code);
			Assert.Equal("nobody", output.Trim());
		}

		[Fact]
		public void ACommandForAnUnknownUserFails()
		{
			var (code, output) = Programs.Run("crontabmng", registry, "set", "no-such-user", ListFile("list.xml", Task("a")));
			Assert.Equal(1, code);
			Assert.Contains("Unknown user 'no-such-user'", output);
			// The command for an unknown user ends with 1, and no list file is written for that
			// user.
			Assert.False(File.Exists(Path.Combine(dir, "cron", "no-such-user.xml")));
		}

		[Fact]
		public void SyncDomainBackupAddsAndRemovesTasksFromTheDatabaseRows()
		{
			var db = Psafactory.psa.db;
			// The random id keeps these rows apart from others; id+1 is the id of the second
			// schedule.
			int id = new Random().Next(100000, 900000);
			db.execute("INSERT INTO clients (id, pname) VALUES ('?', 'Jane Doe')", id);
			// A period of 21600 s is 6 hours, so starting at 02:30 the task runs at 2, 8, 14 and
			// 20 o'clock, at minute 30.
			db.execute("INSERT INTO BackupsScheduled (id, obj_id, obj_type, period, backup_day, backup_time, active) VALUES ('?', '?', 'client', 21600, 0, '02:30:00', 'true')", id, id);
			// A period of 604800 s is one week, which gives a Weekly task on day 3 at 04:15.
			db.execute("INSERT INTO BackupsScheduled (id, obj_id, obj_type, period, backup_day, backup_time, active) VALUES ('?', '?', 'domain', 604800, 3, '04:15:00', 'true')", id + 1, id);
			try
			{
				Run("sync-domain-backup");
				Run("sync-domain-backup");
				string all = Run("get-all", "root");
				// Rebuilt in place by the second run: one time stamp each, not two.
				Assert.Equal(2, all.Split(new[] { "<timestamp" }, StringSplitOptions.None).Length - 1);
				Assert.Contains("<task id=\"Domain Backup Scheduler " + id + "\" description=\"Backup for the customer Jane Doe\"", all);
				Assert.Contains("arguments=\"--dump " + id + "\"", all);
				Assert.Contains("kind=\"Daily\" minutes=\"30\" hours=\"2,8,14,20\"", all);
				Assert.Contains("kind=\"Weekly\" minutes=\"15\" hours=\"4\" days=\"3\"", all);
				// The backup tasks are hidden, so only get-all shows them.
				Assert.DoesNotContain("Domain Backup Scheduler", Run("get", "root"));

				db.execute("UPDATE BackupsScheduled SET active='false' WHERE id='?'", id);
				// With an id argument, the deactivated schedule's task goes while the other
				// schedule's task stays.
				Run("sync-domain-backup", id.ToString());
				all = Run("get-all", "root");
				Assert.DoesNotContain("Domain Backup Scheduler " + id + "\"", all);
				Assert.Contains("Domain Backup Scheduler " + (id + 1) + "\"", all);
			}
			finally
			{
				// The schedules are deleted before the client row they point to.
				db.execute("DELETE FROM BackupsScheduled WHERE id IN ('?', '?')", id, id + 1);
				db.execute("DELETE FROM clients WHERE id='?'", id);
			}
		}

		[Fact]
		public void ConfigureDefaultAndTheDailyScriptTasks()
		{
			// configure-default sets up the panel user's tasks: the daily task is shown, while the
			// hourly task and the weekly and monthly directory items appear only in get-all.
			Run("configure-default");
			string shown = Run("get", "panel");
			Assert.Contains("description=\"Daily script task\"", shown);
			Assert.DoesNotContain("Hourly script task", shown);
			string all = Run("get-all", "panel");
			Assert.Contains("kind=\"Hourly\"", all);
			Assert.Contains("weekly\" directory=", all);
			Assert.Contains("monthly\" directory=", all);

			Run("remove-daily-script-task");
			Assert.DoesNotContain("Daily script task", Run("get-all", "panel"));
			Run("create-daily-script-task");
			Assert.Contains("description=\"Daily script task\"", Run("get", "panel"));

			Run("create-web-stat-executor-task");
			// The web statistics task goes into root's list, and get shows it.
			Assert.Contains(@"admin\bin\web_statistics_executor.exe", Run("get", "root"));
		}
	}
}
