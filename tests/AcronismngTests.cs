/*
 * Runs acronismng as a separate process through Programs.Run and checks what it leaves behind: the
 * administrator's task list root.xml under the test's cron folder, rows of diskbackuptasks,
 * longtasks and longtaskparams in the database reached through Psafactory, and the image file.
 * xUnit makes a new instance for each test, so each test gets its own temporary folder, registry
 * and random id. Tests that add rows delete them by that id in finally blocks.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PsaFactory;
using Xunit;

namespace Tests
{
	/// <summary>
	/// acronismng as a user runs it: its tasks in the administrator's list of a cron directory of
	/// the test's own, its runs against the TrueImageCmd.exe stand-in (stubs/Acronis) on the
	/// database of this checkout.
	/// </summary>
	public class AcronismngTests
	{
		/// <summary>
		/// A task id in the list is this prefix followed by the numeric id, as the assertions build
		/// it.
		/// </summary>
		const string TaskId = "{354D16BC-D324-42ca-9D48-ABCC12EFC1B7}_";
		static IPSADatabase Db => Psafactory.psa.db;
		readonly string dir = Programs.TempDir();
		readonly string registry;
		/// <summary>
		/// Next(100000, 900000) yields 100000 to 899999, so id and id + 1 both stay six digits.
		/// </summary>
		readonly int id = new Random().Next(100000, 900000);

		public AcronismngTests()
		{
			var settings = new psaobsolete.psa();
			// Programs.Registry takes name and value pairs: the cron folder lies inside dir, and
			// the database settings are copied from the ones psaobsolete.psa reports.
			registry = Programs.Registry("CRON_DIRECTORY", Path.Combine(dir, "cron"),
				"MySQL_DB_HOST", settings["MySQL_DB_HOST"], "MySQL_DB_NAME", settings["MySQL_DB_NAME"],
				"MySQL_DB_LOGIN", settings["MySQL_DB_LOGIN"], "MySQL_DB_PASSWORD", settings["MySQL_DB_PASSWORD"]);
		}

		string Run(string registry, params string[] args)
		{
			var (code, output) = Programs.Run("acronismng", registry, args);
			// The program's output is the assertion's message, so a nonzero exit shows what it
			// printed.
			Assert.True(code == 0, output);
			return output;
		}

		/// <summary>
		/// Read anew at each access, so an assertion after each command sees the file as that
		/// command left it.
		/// </summary>
		string AdminList => File.ReadAllText(Path.Combine(dir, "cron", "root.xml"));

		static string Value(string sql, params object[] parameters)
		{
			// First column of the first row, or null when the query returns no row.
			using (IPSARecordset rs = Db.query(sql, parameters))
				return rs.next() ? rs[0] : null;
		}

		/// <summary>
		/// A folder named name holding name.dat of the given number of zero bytes, used as one
		/// partition in --source.
		/// </summary>
		string Partition(string name, int bytes)
		{
			string path = Path.Combine(dir, name);
			Directory.CreateDirectory(path);
			File.WriteAllBytes(Path.Combine(path, name + ".dat"), new byte[bytes]);
			return path;
		}

		[Fact]
		public void GetHddPartitionsListsTheDisksOfThisMachine()
		{
			var doc = new XmlDocument();
			doc.LoadXml(Run(null, "--get-hdd-partitions"));
			Assert.Equal("disks", doc.DocumentElement.Name);
			Assert.NotNull(doc.DocumentElement.SelectSingleNode("disk[@Caption='/']"));
		}

		[Fact]
		public void CreateChangeAndDeleteATask()
		{
			// The same id, time, source and target serve the create, the rejected duplicate create
			// and --set-task-params; 2:30 gives minutes 30 and hours 2 in the trigger.
			string[] task = { "--task-id=" + id, "--schedule-time=2:30", "--source=/srv,/home", "--target=/backup/disk.tib" };
			Run(registry, "--create-task", task[0], task[1], task[2], task[3], "--schedule-type=weekly", "--schedule-day=1,3", "--schedule-week=2",
				"--incremental", "--email=admin@example.test");
			string list = AdminList;
			Assert.Contains("<task id=\"" + TaskId + id + "\" description=\"Zalnotor Disk Backup by Acronis True Image\" email=\"\" enabled=\"true\" custom=\"65536\"", list);
			// The task runs this program again, by the program's own file.
			Assert.Contains("file=\"" + Path.Combine(Programs.Bin, "acronismng.exe") + "\" arguments=\"--run-now --no-save &quot;--task-id=" + id + "&quot; &quot;--source=/srv,/home&quot; &quot;--target=/backup/disk.tib&quot; --incremental &quot;--email=admin@example.test&quot; \"", list);
			Assert.Contains("kind=\"Weekly\" minutes=\"30\" hours=\"2\" days=\"1,3\" weeks=\"2\"", list);

			// A second create with the same id fails with exit code 255 and names the clash.
			var (code, output) = Programs.Run("acronismng", registry, "--create-task", task[0], task[1], task[2], task[3], "--schedule-type=daily");
			Assert.Equal(255, code);
			Assert.Contains("already contains task", output);

			// --set-task-params replaces the task's settings rather than merging them:
			// --incremental, not given here, leaves the arguments, and day 5 of week 5 is written
			// with weeks 1.
			Run(registry, "--set-task-params", task[0], task[1], task[2], task[3], "--schedule-type=monthly_by_week", "--schedule-day=5", "--schedule-week=5", "--status=disabled");
			list = AdminList;
			Assert.Contains("enabled=\"false\"", list);
			// Splitting on "<timestamp" gives two parts for one occurrence, so the change kept a
			// single time stamp.
			Assert.Equal(2, list.Split(new[] { "<timestamp" }, StringSplitOptions.None).Length);
			Assert.Contains("kind=\"MonthlyByWeek\" minutes=\"30\" hours=\"2\" days=\"5\" weeks=\"1\" week=\"5\"", list);
			Assert.DoesNotContain("--incremental", list);

			Run(registry, "--delete-task", task[0]);
			Assert.DoesNotContain(TaskId + id, AdminList);
		}

		[Fact]
		public void ReconfigureRebuildsTheTasksFromTheRows()
		{
			// start_time counts minutes after midnight: 150 becomes hours 2 minutes 30, and 75
			// becomes hours 1 minutes 15; the '?' marks take id and id + 1.
			Db.execute("INSERT INTO diskbackuptasks (id, status, partitions, storage_path, network_login, compress_level, email, schedule_type, start_time) " +
				"VALUES ('?', 'enabled', '/srv', '/backup/a.tib', 'backup', '5', 'admin@example.test', 'daily', 150)", id);
			Db.execute("INSERT INTO diskbackuptasks (id, status, partitions, storage_path, incremental, schedule_type, start_time, monthly_day) " +
				"VALUES ('?', 'disabled', '/srv,/home', '/backup/b.tib', 'on', 'monthly_by_day', 75, 15)", id + 1);
			try
			{
				Run(registry, "--reconfigure");
				Run(registry, "--reconfigure");
				string list = AdminList;
				Assert.Contains("<task id=\"" + TaskId + id + "\" description=\"Zalnotor Disk Backup by Acronis True Image\" email=\"\" enabled=\"true\"", list);
				// network_login becomes --user-name and compress_level becomes --compression; the
				// e-mail goes into the arguments while the task's email attribute stays empty.
				Assert.Contains("arguments=\"--run-now --no-save &quot;--task-id=" + id + "&quot; &quot;--source=/srv&quot; &quot;--target=/backup/a.tib&quot; &quot;--user-name=backup&quot; &quot;--compression=5&quot; &quot;--email=admin@example.test&quot; \"", list);
				Assert.Contains("kind=\"Daily\" minutes=\"30\" hours=\"2\" days=\"\"", list);
				Assert.Contains("<task id=\"" + TaskId + (id + 1) + "\" description=\"Zalnotor Disk Backup by Acronis True Image\" email=\"\" enabled=\"false\"", list);
				Assert.Contains("&quot;--source=/srv,/home&quot; &quot;--target=/backup/b.tib&quot; --incremental \"", list);
				// monthly_by_day with monthly_day 15 gives a Monthly trigger on day 15, while the
				// daily trigger has empty days.
				Assert.Contains("kind=\"Monthly\" minutes=\"15\" hours=\"1\" days=\"15\"", list);
				// Rebuilt in place by the second run: one time stamp each.
				Assert.Equal(2, list.Split(new[] { "<timestamp" }, StringSplitOptions.None).Length - 1);
			}
			finally
			{
				// Both rows go whatever the runs and assertions did.
				Db.execute("DELETE FROM diskbackuptasks WHERE id IN ('?', '?')", id, id + 1);
			}
		}

		[Fact]
		public void RunNowImagesThePartitionsAndRecordsTheRun()
		{
			string image = Path.Combine(dir, "disk.tib");
			// c of 1000 bytes and d of 200000 bytes, joined by a comma as --source takes them.
			string source = Partition("c", 1000) + "," + Partition("d", 200000);
			Db.execute("INSERT INTO diskbackuptasks (id, partitions, storage_path) VALUES ('?', '?', '?')", id, source, image);
			string longTask = null;
			try
			{
				// The e-mails find no mail server on this machine: a warning only.
				Run(null, "--run-now", "--task-id=" + id, "--no-save", "--source=" + source, "--target=" + image, "--email=admin@example.test");
				// longtaskparams ties the long task that the run created to this diskbackuptasks
				// id; its task_id then finds the longtasks row.
				longTask = Value("SELECT task_id FROM longtaskparams WHERE param='diskbackuptask_id' AND val='?'", id);
				Assert.Equal(source, Value("SELECT val FROM longtaskparams WHERE task_id=? AND param='partitions'", longTask));
				Assert.Equal("done 100 Backup process finished", Value("SELECT CONCAT_WS(' ', status, progress_value, progress_text) FROM longtasks WHERE id=?", longTask));
				Assert.NotNull(Value("SELECT last_backup FROM diskbackuptasks WHERE id=?", id));
				// The image is read as text: its entries are numbered by each partition's place in
				// --source.
				string tar = File.ReadAllText(image);
				Assert.Contains("1/c.dat", tar);
				Assert.Contains("2/d.dat", tar);
			}
			finally
			{
				Db.execute("DELETE FROM diskbackuptasks WHERE id=?", id);
				// longTask stays null when the run failed before the lookup, so only rows that
				// were found are deleted.
				if (longTask != null)
				{
					Db.execute("DELETE FROM longtasks WHERE id=?", longTask);
					Db.execute("DELETE FROM longtaskparams WHERE task_id=?", longTask);
				}
			}
		}

		[Fact]
		public void CancelPendingStopsTheRun()
		{
			string image = Path.Combine(dir, "disk.tib");
			// The longtasks row exists before the run, so --long-task-id reports progress into it
			// and the test can set its status.
			Db.execute("INSERT INTO longtasks (id, type) VALUES ('?', 'diskbackup')", id);
			try
			{
				// Runs in the background so the test can watch and cancel; the loop polls up to
				// 100 times at 100 ms, about ten seconds, until the comparison returns 1.
				var run = Task.Run(() => Programs.Run("acronismng", null, "--run-now", "--long-task-id=" + id,
					"--source=" + Partition("c", 1000) + "," + Partition("d", 1000), "--target=" + image));
				// Progress past the sizing of the partitions: the bars are read.
				for (int i = 0; i < 100 && Value("SELECT progress_value > 0 FROM longtasks WHERE id=?", id) != "1"; i++)
					Thread.Sleep(100);
				Assert.Equal("started", Value("SELECT status FROM longtasks WHERE id=?", id));
				// Setting cancel_pending on the row is how the running program is told to stop.
				Db.execute("UPDATE longtasks SET status='cancel_pending' WHERE id=?", id);

				// Result waits for the process to exit; a cancelled run ends with 255, leaves no
				// image and sets status error.
				var (code, output) = run.Result;
				Assert.Equal(255, code);
				Assert.Contains("Operation cancelled by the user", output);
				Assert.False(File.Exists(image));
				Assert.Equal("error", Value("SELECT status FROM longtasks WHERE id=?", id));
			}
			finally
			{
				Db.execute("DELETE FROM longtasks WHERE id=?", id);
			}
		}
	}
}
