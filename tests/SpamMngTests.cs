/*
 * Runs spammng as a child process against a file-based registry and checks the local.cf,
 * user_prefs, registry values and provider journal it leaves. The constructor writes the keys the
 * program reads: product root, database login, the mailbox config folder and template, the mail
 * provider's config file and journal paths, and install folders. It also creates an empty local.cf
 * and users folder in a temporary directory. Each test issues command lines through Run, which
 * fails on a nonzero exit, and compares whole files against text built with Lines and Template.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using PsaFactory;
using Xunit;

namespace Tests
{
	/// <summary>
	/// spammng with the SpamAssassin plug-in that its config loads, on a registry of its own: the
	/// server-wide local.cf, the mailboxes' folders and the mail provider's journal in a test folder,
	/// the panel's perl and SpamAssassin the stand-ins of stubs/, the database of this checkout.
	/// </summary>
	public class SpamMngTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so this folder and the registry are set up
		/// again before each one.
		/// </summary>
		readonly string dir = Programs.TempDir();
		readonly string registry;

		public SpamMngTests()
		{
			// Database and product root values come from the panel's own settings, so the program
			// uses the same database that the tests query directly.
			var settings = new psaobsolete.psa();
			// registry is a folder: Key and Config build paths inside it, and Run passes it to
			// every spawned program.
			registry = Programs.Registry("PRODUCT_ROOT_D", settings["PRODUCT_ROOT_D"], "SpamFilterUserConfigsPath", Users,
				"SpamFilterUserConfigTemplateFile", psacommon.PSAConfig.SpamFilterUserConfigTemplateFile,
				"MySQL_DB_HOST", settings["MySQL_DB_HOST"], "MySQL_DB_NAME", settings["MySQL_DB_NAME"],
				"MySQL_DB_LOGIN", settings["MySQL_DB_LOGIN"], "MySQL_DB_PASSWORD", settings["MySQL_DB_PASSWORD"]);
			// The mail provider's spam config file is LocalCf, and the provider calls the program
			// makes are logged to Journal.
			Key("stand-ins/mail provider", "Features", "SpamFilters", "SpamFilterConfigFile", LocalCf, "Journal", Journal);
			Key("zalnotor/installer/spamassassin", "INSTALLDIR", psacommon.PSAConfig.SpamAssassinDirectory);
			Key("zalnotor/installer/elratixperl", "INSTALLDIR", psacommon.PSAConfig.ZalnotorPerlDirectory);
			Directory.CreateDirectory(Users);
			// BadArgumentsExitWith1 relies on this file still being empty after failed runs.
			File.WriteAllText(LocalCf, "");
		}

		string Users => Path.Combine(dir, "users");
		string LocalCf => Path.Combine(dir, "local.cf");
		string Journal => Path.Combine(dir, "mailprovider.log");
		string UserPrefs(string mailname) => Path.Combine(Users, mailname, "user_prefs");
		/// <summary>
		/// Reads the values.xml of the panel's config key, where the program stores DWORD settings,
		/// as plain text.
		/// </summary>
		string Config => File.ReadAllText(Path.Combine(registry, "LocalMachine/software/zalnotor/psa config/config/values.xml"));
		static string Template => File.ReadAllText(psacommon.PSAConfig.SpamFilterUserConfigTemplateFile);
		// sa-learn's state of a mailbox (stubs/spamassassin/bin/sa-learn)
		static string Bayes(string mailname) => Path.Combine(Programs.Bin, "..", "var", "spamassassin", "bayes", mailname);

		/// <summary>
		/// Writes a key as a values.xml file of string values from alternating name and value
		/// arguments. The bound i + 1 &lt; Length drops an unpaired last name, so Key("k", "A",
		/// "1", "B") writes only A. Text goes in without XML escaping.
		/// </summary>
		void Key(string path, params string[] values)
		{
			string key = Path.Combine(registry, "LocalMachine", "software", path);
			Directory.CreateDirectory(key);
			var xml = new StringBuilder("<values>");
			for (int i = 0; i + 1 < values.Length; i += 2)
				xml.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>", values[i], values[i + 1]);
			File.WriteAllText(Path.Combine(key, "values.xml"), xml.Append("</values>").ToString());
		}

		/// <summary>
		/// Tests that expect a failing exit code call Programs.Run directly instead.
		/// </summary>
		string Run(params string[] args)
		{
			var (code, output) = Programs.Run("spammng", registry, args);
			Assert.True(code == 0, output);
			return output;
		}

		/// <summary>
		/// Joins with \n and ends with one, as the files are written: Lines("a", "b") is "a\nb\n".
		/// </summary>
		static string Lines(params string[] lines) => string.Join("\n", lines) + "\n";

		/// <summary>
		/// Allows whitespace between the name and type attributes and requires type int.
		/// </summary>
		static void AssertDword(string values, string name, int value) =>
			Assert.Matches("name=\"" + name + "\"\\s+type=\"int\">" + value + "<", values);

		[Fact]
		public void ServerWideSettingsLandInLocalCf()
		{
			// Seeds an unmanaged line and a report block to see which lines survive the rewrite.
			File.WriteAllText(LocalCf, Lines("use_bayes 1", "clear_report_template", "report Spam here", "report", "report End"));

			Run("--sensitivity=6.5", "--mailname");
			Run("-a", "friend@example.test,boss@example.test");
			Run("-m", "[SPAM]");
			Run("--add-languages=en,ru", "--mailname");
			Run("-d", "boss@example.test");
			Run("-c");

			// use_bayes stays on top and boss is gone after -d. The languages are joined by a
			// space. The old report block moves below report_safe and report_charset, its bare
			// report line gains a trailing space, and score RDNS_NONE 0 comes last.
			Assert.Equal(Lines("use_bayes 1", "required_hits 6.5", "whitelist_from friend@example.test", "rewrite_header subject [SPAM]",
				"ok_languages en ru", "report_safe 1", "report_charset UTF-8", "clear_report_template", "report Spam here", "report ",
				"report End", "score RDNS_NONE 0"), File.ReadAllText(LocalCf));
			AssertDword(Config, "SpamFilterMode", 1);
			Assert.Contains("setSpamSubject [SPAM]\n", File.ReadAllText(Journal));
			// The journal must end with the filter being enabled and then a settings update, in
			// that order.
			Assert.EndsWith("EnableSpamFilter true\nupdateSpamSettings\n", File.ReadAllText(Journal));
		}

		[Fact]
		public void RequiredHitsIsWrittenWithADotWhateverTheCulture()
		{
			string lang = Environment.GetEnvironmentVariable("LANG");
			// In this locale decimals are written with a comma. The child runs inherit it, and the
			// old value is restored even if a run fails.
			Environment.SetEnvironmentVariable("LANG", "de_DE.UTF-8");
			try
			{
				// Sensitivity is given with a comma, but the saved files must hold a dot.
				Run("--sensitivity=6,5", "--mailname");
				Run("-s", "7,5", "jdoe@example.test");
				// These runs rewrite local.cf and the mailbox prefs after the values are saved, so
				// the dot must also survive a rewrite.
				Run("-a", "friend@example.test");
				Run("-a", "friend@example.test", "jdoe@example.test");
			}
			finally
			{
				Environment.SetEnvironmentVariable("LANG", lang);
			}
			Assert.StartsWith("required_hits 6.5\n", File.ReadAllText(LocalCf));
			Assert.Contains("\nrequired_hits 7.5\n", File.ReadAllText(UserPrefs("jdoe@example.test")));
		}

		[Fact]
		public void MailboxSettingsLandInThatMailboxsUserPrefs()
		{
			string report = Path.Combine(dir, "report.txt");
			File.WriteAllText(report, "Spam for jdoe");

			Run("-s", "7", "jdoe@example.test");
			Run("-a", "friend@example.test", "jdoe@example.test");
			Run("-U", "spammer@example.test", "jdoe@example.test");
			Run("--modify-header=***", "--mailname=jdoe@example.test");
			Run("--add-locales=ja", "--mailname=jdoe@example.test");
			Run("--set-report-text", "--file=" + report, "--mailname=jdoe@example.test");
			Run("--add-trusted-networks=10.0.0.0/8", "--mailname=jdoe@example.test");
			Run("--update-event-settings", "--mailname=jdoe@example.test");

			// user_prefs is the template text followed by the managed lines, and -U shows up as
			// unblacklist_from.
			Assert.Equal(Template + Lines("required_hits 7", "whitelist_from friend@example.test", "unblacklist_from spammer@example.test",
				"rewrite_header subject ***", "report_safe 1", "report_charset UTF-8", "clear_report_template", "report Spam for jdoe",
				"score RDNS_NONE 0"), File.ReadAllText(UserPrefs("jdoe@example.test")));
			// local.cf gets server-wide defaults, required_hits 5 and report_safe 0, even though
			// only mailbox options ran.
			Assert.Equal(Lines("required_hits 5", "report_safe 0", "score RDNS_NONE 0"), File.ReadAllText(LocalCf));
			Assert.EndsWith("updateUserFilters jdoe@example.test\nupdateSpamSettings\n", File.ReadAllText(Journal));
		}

		[Fact]
		public void CheckRebuildsTheSettingsFromTheDatabaseRows()
		{
			var db = Psafactory.psa.db;
			// Next's upper bound is exclusive, so ids fall in 100000..899999. The server-wide row
			// takes id and the mailbox row takes id + 1.
			int id = new Random().Next(100000, 900000);
			string mailname = "check" + id + "@example.test";
			// This stale server-wide whitelist entry must be dropped, since the expected local.cf
			// lists only the database's entry.
			Run("-a", "stale@example.test");
			// An empty mailname marks the server-wide config row.
			db.execute("INSERT INTO sa_conf (id, mailname, flt_enabled, rw_subject_tag, hits_required) VALUES ('?', '', 'both', '[SPAM]', '4.5')", id);
			db.execute("INSERT INTO sa_conf (id, mailname, flt_enabled, rw_subject_tag, hits_required) VALUES ('?', '?', 'user', '', '8')", id + 1, mailname);
			// One server-wide white entry, one mailbox entry with an empty color (expected as
			// unwhitelist_from) and one mailbox black entry.
			db.execute("INSERT INTO sa_list (mailname, pattern, color) VALUES ('', '?', 'white'), ('?', '?', ''), ('?', '?', 'black')",
				"white" + id + "@example.test", mailname, "white" + id + "@example.test", mailname, "black" + id + "@example.test");
			// ok_locale and max_mail go to the server-wide conf, and trusted_network goes to the
			// mailbox conf.
			db.execute("INSERT INTO sa_param (conf_id, name, value) VALUES ('?', 'ok_locale', 'en'), ('?', 'max_mail', '256000'), ('?', 'trusted_network', '192.168.0.0/16')",
				id, id, id + 1);
			try
			{
				Run("--check");
			}
			finally
			{
				db.execute("DELETE FROM sa_param WHERE conf_id IN ('?', '?')", id, id + 1);
				db.execute("DELETE FROM sa_list WHERE pattern IN ('?', '?')", "white" + id + "@example.test", "black" + id + "@example.test");
				db.execute("DELETE FROM sa_conf WHERE id IN ('?', '?')", id, id + 1);
			}

			Assert.Equal(Lines("required_hits 4.5", "whitelist_from white" + id + "@example.test", "rewrite_header subject [SPAM]",
				"ok_locales en", "report_safe 0", "score RDNS_NONE 0"), File.ReadAllText(LocalCf));
			Assert.Equal(Template + Lines("required_hits 8", "unwhitelist_from white" + id + "@example.test", "blacklist_from black" + id + "@example.test",
				"clear_trusted_networks", "trusted_networks 192.168.0.0/16", "report_safe 0", "score RDNS_NONE 0"), File.ReadAllText(UserPrefs(mailname)));
			// flt_enabled 'both' ends up as SpamFilterMode 3, and max_mail is copied to
			// MaxSpamMailSize.
			AssertDword(Config, "SpamFilterMode", 3);
			AssertDword(Config, "MaxSpamMailSize", 256000);
			Assert.EndsWith("EnableSpamFilter true\nsetSpamSubject [SPAM]\n", File.ReadAllText(Journal));
		}

		[Fact]
		public void TrainingRunsSaLearnWithTheMailboxsPrefs()
		{
			string id = Guid.NewGuid().ToString("N"), learner = "learner" + id + "@example.test", off = "off" + id + "@example.test";
			string message = Path.Combine(dir, "message.eml"), folders = Path.Combine(dir, "folders");
			File.WriteAllText(message, "From: seller@example.test\nTo: jdoe@example.test\nSubject: Cheap watches\n\nBuy cheap watches now\n");
			// The folders file lists message paths, one per line, and --filename points at that
			// list, not at the message.
			File.WriteAllText(folders, message + "\n");
			// This run creates learner's user_prefs.
			Run("-a", "friend@example.test", learner);
			Directory.CreateDirectory(Path.GetDirectoryName(UserPrefs(off)));
			// With use_bayes 0 in its prefs, training this mailbox must fail with exit code 1.
			File.WriteAllText(UserPrefs(off), "use_bayes 0\n");
			try
			{
				Assert.Contains("Learned tokens from 1 message(s) (1 message(s) examined)",
					Run("--train-messages-spam", "--mailname=" + learner, "--filename=" + folders));
				Assert.True(File.Exists(Path.Combine(Bayes(learner), ".spamassassin", "bayes_toks")));

				var (code, output) = Programs.Run("spammng", registry, "--train-messages-ham", "--mailname=" + off, "--filename=" + folders);
				Assert.Equal(1, code);
				Assert.Contains("configuration specifies 'use_bayes 0'", output);
			}
			finally
			{
				// The Bayes folders are outside the temp directory, so they are removed here.
				foreach (string mailname in new[] { learner, off })
					if (Directory.Exists(Bayes(mailname)))
						Directory.Delete(Bayes(mailname), true);
			}
		}

		[Fact]
		public void RenamesMoveAndRemoveDeletesTheMailboxFolder()
		{
			string domain = Guid.NewGuid().ToString("N") + ".test", renamed = "new" + domain;
			Run("-a", "friend@example.test", "jdoe@" + domain);
			try
			{
				Run("--rename-domain", "--old-name=" + domain, "--new-name=" + renamed);
				Assert.False(Directory.Exists(Path.Combine(Users, "jdoe@" + domain)));
				Assert.Contains("whitelist_from friend@example.test", File.ReadAllText(UserPrefs("jdoe@" + renamed)));

				Run("--rename-mailname", "--domain-name=" + renamed, "--old-mailname=jdoe", "--new-mailname=jane");
				// After both renames, only the jane folder is left in Users.
				Assert.Equal(new[] { Path.Combine(Users, "jane@" + renamed) }, Directory.GetDirectories(Users));

				Run("--remove-mailname", "--mailname=jane@" + renamed);
				Assert.Empty(Directory.GetDirectories(Users));
			}
			finally
			{
				// Every name the mailbox had is cleaned up, whichever step failed.
				foreach (string mailname in new[] { "jdoe@" + domain, "jdoe@" + renamed, "jane@" + renamed })
					if (Directory.Exists(Bayes(mailname)))
						Directory.Delete(Bayes(mailname), true);
			}
		}

		[Fact]
		public void ModesAndLimitsGoToTheRegistry()
		{
			Run("-C");
			AssertDword(Config, "SpamFilterMode", 2);
			Run("--set-max-spam-threads", "--threads=4");
			// The assert below expects MaxSpamThreads to stay 4 after this call with 64.
			Run("--set-max-spam-threads", "--threads=64");
			Run("--set-max-spam-size", "--size=1000");
			AssertDword(Config, "MaxSpamThreads", 4);
			AssertDword(Config, "MaxSpamMailSize", 1000);
			Run("--disable-user-configs");
			AssertDword(Config, "SpamFilterMode", 0);
			// Five runs leave four journal lines: two pairs of updateUserFilters followed by
			// updateSpamSettings.
			Assert.Equal(Lines("updateUserFilters", "updateSpamSettings", "updateUserFilters", "updateSpamSettings"), File.ReadAllText(Journal));
		}

		[Fact]
		public void ListsStatusAndRestart()
		{
			Assert.Contains("ru=Cyrillic\n", Run("--list-locales"));
			Assert.Contains("sco=Scots\n", Run("--list-languages"));
			Assert.Equal("1\n", Run("--status"));

			// spamd's restart signal is a SIGHUP: a sleep in its place ends by it.
			using (var spamd = Process.Start("sleep", "60"))
			{
				// The pid file holds the sleep process's id, and the key tells the program where
				// to find it. Exiting within five seconds shows that the signal was sent.
				string pidFile = Path.Combine(dir, "spamd.pid");
				File.WriteAllText(pidFile, spamd.Id + "\n");
				Key("stand-ins/spamd", "PidFile", pidFile);
				Run("--restart");
				Assert.True(spamd.WaitForExit(5000));
			}
		}

		[Fact]
		public void BadArgumentsExitWith1()
		{
			var (code, output) = Programs.Run("spammng", registry, "--no-such-command");
			Assert.Equal(1, code);
			Assert.Contains("Unexpected parameter --no-such-command", output);

			(code, output) = Programs.Run("spammng", registry, "--sensitivity=high", "--mailname");
			Assert.Equal(1, code);
			Assert.Contains("Unable parse sensitivity", output);

			(code, output) = Programs.Run("spammng", registry, "--add-to-unwhitelist=friend@example.test", "--mailname");
			Assert.Equal(1, code);
			Assert.Contains("Missing required parameter 'mailname'", output);
			// None of the failed runs wrote to local.cf.
			Assert.Equal("", File.ReadAllText(LocalCf));
		}
	}
}
