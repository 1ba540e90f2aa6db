/*
 * Runs the PanelDump program against panel database rows loaded from a SQL seed, then checks the
 * repository files and XML it writes. xUnit builds a new instance for each test, so the
 * constructor runs the seed again and writes a mailing list file and a scheduler file, each test
 * gets fresh repository and session folders, and Dispose runs the seed's leading part and deletes
 * both files. Dump starts the program with the repository, the session and the current options. It
 * fails the test with the session log on a nonzero exit, and returns the main file named in the
 * session plus the repository's files as sorted relative paths. Load reads one of those files, and
 * Unpack restores one content item to a temporary folder so its data can be compared with what
 * went in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The panel's dump agent (040) as its host starts it (examples/PanelDump), on the test rows of
	/// tests/data/panel.sql: configuration-only dumps into a repository folder, and one with content.
	/// </summary>
	public class PanelDumpTests : IDisposable
	{
		static readonly psaobsolete.psa Settings = new psaobsolete.psa();
		static PsaFactory.IPSADatabase Db => PsaFactory.Psafactory.psa.db;
		/// <summary>
		/// The seed script is read from tests/data beside the binaries folder; Dispose reuses its
		/// text up to the rows marker.
		/// </summary>
		static readonly string Seed = File.ReadAllText(Path.Combine(Programs.Bin, "..", "tests", "data", "panel.sql"));
		/// <summary>
		/// Each test instance gets its own empty repository and session folders, so one test's
		/// files never appear in another test's listing.
		/// </summary>
		readonly string repository = Programs.TempDir();
		readonly string session = Programs.TempDir();
		/// <summary>
		/// The member list file for alpha.test's list; its two lines are expected back as
		/// recipients in the dump.
		/// </summary>
		readonly string list = Path.Combine(Settings["PRODUCT_ROOT_D"], "var", "lists", "alpha.test", "news");
		readonly string tasks = Path.Combine(Settings["CRON_DIRECTORY"], "alphauser.xml");
		/// <summary>
		/// Defaults to a configuration-only dump; the content test empties it before calling Dump,
		/// which affects only that test's instance.
		/// </summary>
		string[] options = { "--configuration-only" };

		public PanelDumpTests()
		{
			// The vhosts folder is passed for the '?' placeholder, so the seed can read it as
			// @vhosts.
			Db.execute("SET @vhosts = '?';\n" + Seed, Settings["HTTPD_VHOSTS_D"]);
			// The mailing list manager's members of alpha.test's list, and a task of its system user.
			Directory.CreateDirectory(Path.GetDirectoryName(list));
			File.WriteAllText(list, "ann@example.test\nbob@example.test\n");
			Directory.CreateDirectory(Path.GetDirectoryName(tasks));
			// One daily task at hour 2, minute 30; the dump is expected to report its command and
			// hour 2.
			File.WriteAllText(tasks, "<scheduler version=\"1\" enabled=\"true\"><task id=\"{1}\" description=\"Nightly\" email=\"\" enabled=\"true\">" +
				"<item file=\"C:\\tools\\clean.exe\" arguments=\"-q\" directory=\"\" /><timestamp kind=\"Daily\" minutes=\"30\" hours=\"2\" days=\"\" weeks=\"1\" week=\"0\" /></task></scheduler>");
		}

		public void Dispose()
		{
			// Runs only the seed's text before the "\n-- rows\n" marker; if the marker were
			// missing, IndexOf would return -1 and Substring would throw.
			Db.execute(Seed.Substring(0, Seed.IndexOf("\n-- rows\n")));
			File.Delete(list);
			File.Delete(tasks);
		}

		/// <summary>
		/// Runs the dump; returns the main file's name and the dump files of the repository.
		/// </summary>
		(string main, string[] files) Dump(params string[] selection)
		{
			// Arguments go in a fixed order: the repository first, then the session, this
			// instance's options and the test's selection, such as --domain=beta.test.
			var (code, output) = Programs.Run("PanelDump", null, new[] { repository, "--session=" + session }.Concat(options).Concat(selection).ToArray());
			// On failure, the assertion message carries the program's output and the psadump.log
			// from the session, which the program must have written.
			Assert.True(code == 0, output + File.ReadAllText(Path.Combine(session, "psadump.log")));
			// The program records the repository-relative name of the main dump file in the
			// session's local-dump-name file.
			string main = File.ReadAllText(Path.Combine(session, "local-dump-name"));
			// Strips the repository path and its separator to get relative names, drops anything
			// containing .discovered, and sorts so that tests can compare whole arrays.
			var files = Directory.GetFiles(repository, "*", SearchOption.AllDirectories).Select(f => f.Substring(repository.Length + 1))
				.Where(f => !f.Contains(".discovered")).OrderBy(f => f).ToArray();
			return (main, files);
		}

		XElement Load(string path) => XElement.Load(Path.Combine(repository, path));

		static void Shell(string command)
		{
			// The command is wrapped in single quotes for sh -c, so it must not contain any
			// itself; only standard error is captured, for the failure message.
			var start = new ProcessStartInfo("sh", "-c '" + command + "'") { UseShellExecute = false, RedirectStandardError = true };
			using (var p = Process.Start(start))
			{
				// Standard error is read to its end before waiting, so a child process that fills
				// the pipe cannot block while the test waits for it to exit.
				string error = p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, command + ": " + error);
			}
		}

		/// <summary>
		/// Unpacks the content of the given type of an object of the dump (its content-files, volumes
		/// of one archive) into a new folder, as a restore does from the repository.
		/// </summary>
		string Unpack(XElement owner, string type)
		{
			// Single requires exactly one cid of that type under the owner's content element; none
			// or several throw and fail the test.
			XElement cid = owner.Element("content").Elements("cid").Single(c => (string)c.Attribute("type") == type);
			// Each content-file names one volume, and joining it to the cid's path attribute gives
			// a repository-relative path; for example, path p and file v1 give p/v1.
			var volumes = cid.Elements("content-file").Select(f => (string)cid.Attribute("path") + "/" + f.Value).ToArray();
			Assert.All(volumes, volume => Assert.True(File.Exists(Path.Combine(repository, volume)), volume));
			string dir = Programs.TempDir();
			// Connects to the repository folder with an empty login and password, then unpacks all
			// the volumes together into the new folder.
			var store = new psarepository.Repository(false);
			store.Connect(repository, "", "");
			store.Unpack(volumes, dir, null, null);
			return dir;
		}

		/// <summary>
		/// Takes the ten characters before the final four: for backup_info_ABCDEFGHIJ.xml, which
		/// has length 26, Substring(12, 10) gives ABCDEFGHIJ, the label that every file of one dump
		/// shares.
		/// </summary>
		static string Label(string main) => main.Substring(main.Length - 14, 10);

		[Fact]
		public void WholeServerConfigurationIsDumpedAsReferencedFiles()
		{
			var (main, files) = Dump();
			string label = Label(main);
			Func<string, string> info = dir => dir + "backup_info_" + label + ".xml";
			// Seven files, one for each object: the server, client cl2 and its domain, reseller
			// res1, its client cl1 with alpha.test, and its own domain gamma.test, listed in
			// sorted path order.
			Assert.Equal(new[] { info(""), info("clients/cl2/"), info("clients/cl2/domains/beta.test/"), info("resellers/res1/"),
				info("resellers/res1/clients/cl1/"), info("resellers/res1/clients/cl1/domains/alpha.test/"), info("resellers/res1/domains/gamma.test/") }, files);
			Assert.Equal(info(""), main);

			XElement dump = Load(main);
			// A configuration-only dump marks itself as having no content included.
			Assert.Equal("false", (string)dump.Attribute("content-included"));
			XElement admin = dump.Element("admin");
			Assert.Equal("panel.example.test", (string)admin.Attribute("name"));
			// The admin's references use paths from the repository root, while the reseller's
			// domain reference further down is relative to the reseller's own folder.
			Assert.Equal(info("resellers/res1/"), (string)admin.Element("resellers").Element("reseller-info").Attribute("path"));
			Assert.Equal(info("clients/cl2/"), (string)admin.Element("clients").Element("client-info").Attribute("path"));
			XElement server = dump.Element("server");
			Assert.Equal("panel.example.test", server.Element("properties").Element("hostname").Value);
			Assert.Equal("192.0.2.11", server.Element("properties").Element("system-ip").Element("ip").Element("ip-address").Value);
			Assert.Equal("Default Domain", (string)server.Element("account-templates").Element("domain-template").Attribute("name"));
			Assert.Equal("5", server.Element("account-templates").Element("client-template").Element("template-item").Value);
			Assert.Equal("dom_expirat", (string)server.Element("notifications").Element("notification").Attribute("code"));

			XElement reseller = Load(info("resellers/res1/")).Element("reseller");
			Assert.Equal("Rita Reseller", (string)reseller.Attribute("contact"));
			Assert.Equal("GB", reseller.Element("preferences").Elements("pinfo").Single(p => (string)p.Attribute("name") == "country").Value);
			Assert.Equal("Support", (string)reseller.Element("preferences").Element("custom-button").Attribute("text"));
			Assert.Equal("10", reseller.Element("limits-and-permissions").Elements("limit").Single(l => (string)l.Attribute("name") == "max_dom").Value);
			Assert.Equal("res1-pw", reseller.Element("properties").Element("password").Value);
			Assert.Equal("domains/gamma.test/backup_info_" + label + ".xml", (string)reseller.Element("domains").Element("domain-info").Attribute("path"));

			XElement client = Load(info("resellers/res1/clients/cl1/")).Element("client");
			Assert.Equal("res1", (string)client.Attribute("owner-name"));
			// The business model is upgraded (misc), so the client's limits are dumped.
			Assert.Equal("2", client.Element("limits-and-permissions").Elements("limit").Single(l => (string)l.Attribute("name") == "max_dom").Value);
			// The user's role is referenced by name, and the role itself is dumped under the
			// client.
			Assert.Equal("Webmaster", client.Element("users").Element("user").Element("limits-and-permissions").Element("role-ref").Value);
			Assert.Equal("Webmaster", (string)client.Element("roles").Element("role").Attribute("name"));

			XElement alpha = Load(info("resellers/res1/clients/cl1/domains/alpha.test/")).Element("domain");
			// The subscription's IP is its web service's, not the owner's first shared one.
			Assert.Equal("192.0.2.11", alpha.Element("properties").Element("ip").Element("ip-address").Value);
			Assert.Equal("exclusive", alpha.Element("properties").Element("ip").Element("ip-type").Value);
			Assert.Equal(new[] { "a alpha.test.", "a www.alpha.test.", "mx alpha.test.", "ns alpha.test." },
				alpha.Element("properties").Element("dns-zone").Elements("dnsrec").Select(r => r.Attribute("type").Value + " " + r.Attribute("src").Value));
			XElement mailuser = alpha.Element("mailsystem").Element("mailusers");
			Assert.Equal("info", (string)mailuser.Attribute("name"));
			Assert.Equal("contact", mailuser.Element("preferences").Element("alias").Value);
			// The catch-all action and its message are joined by a colon.
			Assert.Equal("bounce:No such user", alpha.Element("mailsystem").Element("preferences").Element("catch-all").Value);
			// The recipients come from the list file that the constructor writes, in the order of
			// its lines.
			Assert.Equal(new[] { "ann@example.test", "bob@example.test" }, alpha.Element("maillists").Element("maillist").Elements("recipient").Select(r => r.Value));
			Assert.Equal("192.0.2.10", alpha.Element("maillists").Element("properties").Element("ip").Element("ip-address").Value);
			XElement database = alpha.Element("databases").Element("database");
			Assert.Equal("alpha_db", (string)database.Attribute("name"));
			Assert.Equal("alpha_dbuser", (string)database.Element("dbuser").Attribute("name"));
			Assert.Equal("alpha cert", (string)alpha.Element("certificates").Element("certificate").Attribute("name"));
			XElement phosting = alpha.Element("phosting");
			Assert.Equal("httpdocs", (string)phosting.Attribute("www-root"));
			XElement sysuser = phosting.Element("preferences").Element("sysuser");
			Assert.Equal("alphauser", (string)sysuser.Attribute("name"));
			XElement task = sysuser.Element("scheduled-tasks").Element("scheduled-task");
			// The command and hour come from the scheduler file's item file attribute and hours
			// attribute.
			Assert.Equal(@"C:\tools\clean.exe", (string)task.Attribute("command"));
			Assert.Equal("2", (string)task.Attribute("hour"));
			Assert.Equal("8.1", (string)phosting.Element("limits-and-permissions").Element("scripting").Attribute("php_version"));
			Assert.Equal("webdev", (string)phosting.Element("webusers").Element("webuser").Attribute("name"));
			Assert.Equal(new[] { "shop.test", "blog.alpha.test" }, phosting.Element("sites").Elements("site").Select(s => (string)s.Attribute("name")));
			Assert.Equal("shop.test", (string)phosting.Element("sites").Element("site").Element("phosting").Attribute("www-root"));

			XElement gamma = Load(info("resellers/res1/domains/gamma.test/")).Element("domain");
			Assert.Equal("http://www.example.test/", (string)gamma.Element("shosting").Attribute("url"));
			// The domain's status names ParentAccount as what disabled it.
			Assert.Equal("ParentAccount", (string)gamma.Element("properties").Element("status").Element("disabled-by").Attribute("name"));
		}

		/// <summary>
		/// With content, alpha.test's site files (listed as its system user, which is locked: enabled
		/// for the dump and locked again), its MySQL database (mysqldump on MariaDB; a database of this
		/// checkout's name, which psa may make) and the messages of its mailbox (PSAMailBackup on
		/// dovecot; a mailbox that it does not know is warned of) are packed into the repository,
		/// referenced from the domain's XML, and unpack to what went in; no content index is left
		/// in DumpTempDir.
		/// </summary>
		[Fact]
		public void DomainContentIsPackedIntoTheRepository()
		{
			string vhost = Path.Combine(Settings["HTTPD_VHOSTS_D"], "alpha.test");
			string database = Settings["MySQL_DB_NAME"] + "_alpha";
			// Refuses to run if a Unix user named alphauser already exists, since the finally
			// block deletes that user.
			Assert.False(File.ReadAllLines("/etc/passwd").Any(l => l.StartsWith("alphauser:")), "The Unix user alphauser exists already: the test makes its own and deletes it after");
			Directory.CreateDirectory(Path.Combine(vhost, "httpdocs"));
			Directory.CreateDirectory(Path.Combine(vhost, "error_docs"));
			Directory.CreateDirectory(Path.Combine(vhost, ".zalnotor"));
			File.WriteAllText(Path.Combine(vhost, "httpdocs", "index.html"), "<h1>alpha</h1>");
			try
			{
				// Stores the local MySQL password, encrypted, on seeded database server row 9951,
				// so that the dump can log in to it.
				Db.execute("UPDATE DatabaseServers SET admin_password = '?' WHERE id = 9951", psaobsolete.psa.encryptPassword(Settings["MySQL_DB_PASSWORD"]));
				// Points seeded database row 9901 at the real database that the next statement
				// creates.
				Db.execute("UPDATE data_bases SET name = '?' WHERE id = 9901", database);
				Db.execute("DROP DATABASE IF EXISTS " + database + ";\nCREATE DATABASE " + database + ";\n" +
					"CREATE TABLE " + database + ".orders (id INT PRIMARY KEY, item VARCHAR(20));\nINSERT INTO " + database + ".orders VALUES (1, \"teapot\");");
				// Creates the user with no home, no group of its own and no login shell, sets a
				// password and then locks the account, so the dump has to work with a locked user.
				Shell("useradd -M -N -s /usr/sbin/nologin alphauser && echo alphauser:alpha-ftp-pw | chpasswd && usermod -L alphauser");
				using (var imap = new ImapClient())
				{
					imap.Connect("127.0.0.1", 143, SecureSocketOptions.None);
					imap.Authenticate("info@alpha.test", "Mail-Pass1");
					imap.Inbox.Open(FolderAccess.ReadWrite);
					// Empties the inbox first, by flagging every message deleted and expunging, so
					// only the appended message remains.
					imap.Inbox.AddFlags(imap.Inbox.Search(SearchQuery.All), MessageFlags.Deleted, true);
					imap.Inbox.Expunge();
					imap.Inbox.Append(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(
						"From: carl@example.test\r\nTo: info@alpha.test\r\nSubject: Order\r\nMessage-ID: <order@alpha.test>\r\n\r\nTwo teapots, please.\r\n"))));
					imap.Disconnect(true);
				}
				// A second mailbox, which the mail server does not know: its warning ends in the result.
				Db.execute("INSERT INTO mail (id, dom_id, mail_name, account_id, postbox, mail_group, mbox_quota) VALUES (9802, 9101, 'sales', 9012, 'true', 'false', -1)");
				options = new string[0];
				// Index files that already exist are noted here, so that only files left behind by
				// this dump count.
				var indexes = Directory.GetFiles(Settings["DumpTempDir"], "*-index-*");

				string main = Dump("--domain=alpha.test").main;

				string result = File.ReadAllText(Path.Combine(session, "migration.result"));
				// The result must report no dump failure, but it must warn about the sales mailbox
				// inserted above.
				Assert.DoesNotContain("Cannot dump", result);
				Assert.Contains("messages of mail account sales", result);
				Assert.Empty(Directory.GetFiles(Settings["DumpTempDir"], "*-index-*").Except(indexes));
				XElement domain = Load(main).Element("domain");
				Assert.Equal("<h1>alpha</h1>", File.ReadAllText(Path.Combine(Unpack(domain.Element("phosting"), "user_data"), "httpdocs", "index.html")));
				// The sqldump content unpacks to exactly one file, and that file must hold the
				// inserted row.
				Assert.Contains("(1,'teapot')", File.ReadAllText(Directory.GetFiles(Unpack(domain.Element("databases").Element("database"), "sqldump")).Single()));
				string mail = Unpack(domain.Element("mailsystem").Element("mailusers").Element("preferences").Element("mailbox"), "mailname");
				Assert.Contains(Directory.GetFiles(mail, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("Two teapots, please."));
				// A shadow entry whose password starts with ! means the account is locked again
				// after the dump.
				Assert.StartsWith("alphauser:!", File.ReadAllLines("/etc/shadow").Single(l => l.StartsWith("alphauser:")));
			}
			finally
			{
				// Deletes the user even if creating it failed; errors are discarded, and true
				// keeps the exit code at zero so the assertion passes.
				Shell("userdel alphauser 2>/dev/null; true");
				Db.execute("DROP DATABASE IF EXISTS " + database);
				Directory.Delete(vhost, true);
			}
		}

		[Fact]
		public void OneDomainSelectionHoldsOnlyThatDomain()
		{
			var (main, files) = Dump("--domain=beta.test");

			// Only beta.test's file is written, under the folder of its owner cl2, and it is also
			// the main file.
			Assert.Equal(new[] { "clients/cl2/domains/beta.test/backup_info_" + Label(main) + ".xml" }, files);
			Assert.Equal(files[0], main);
			XElement dump = Load(main);
			// The dump holds only dump-info and the domain, with no admin or server elements.
			Assert.Equal(new[] { "dump-info", "domain" }, dump.Elements().Select(e => e.Name.LocalName));
			Assert.Equal("beta.test", (string)dump.Element("domain").Attribute("name"));
			Assert.Equal("betauser", (string)dump.Element("domain").Element("phosting").Element("preferences").Element("sysuser").Attribute("name"));
		}

		[Fact]
		public void OneClientSelectionHoldsTheClientAndItsDomains()
		{
			var (main, files) = Dump("--client=cl1");

			string label = Label(main);
			// The client's file and the file of its one domain, with the client's first in sorted
			// order; the main file is the client's.
			Assert.Equal(new[] { "resellers/res1/clients/cl1/backup_info_" + label + ".xml", "resellers/res1/clients/cl1/domains/alpha.test/backup_info_" + label + ".xml" }, files);
			Assert.Equal(files[0], main);
			Assert.Equal(new[] { "dump-info", "client" }, Load(main).Elements().Select(e => e.Name.LocalName));
		}

		[Fact]
		public void UnknownDomainLeavesNothingToDump()
		{
			// Runs the program directly rather than through Dump, which would fail the test on the
			// expected nonzero exit.
			var (code, output) = Programs.Run("PanelDump", null, repository, "--configuration-only", "--session=" + session, "--domain=nowhere.test");

			Assert.Equal(1, code);
			Assert.Contains("No objects to backup!", output);
			// The result reports that no local dump was created, and the repository stays empty.
			Assert.Equal("false", (string)XElement.Load(Path.Combine(session, "migration.result")).Attribute("local-dump-created"));
			Assert.Empty(Directory.GetFileSystemEntries(repository));
		}
	}
}
