using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ixvarel.Logger;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The dump engine (041) as a dump agent drives it: DumpEnv.Dump runs the agent in a
	/// repository transaction and saves the dump with BackupDumpSerializer.
	/// </summary>
	public class DumpEngineTests
	{
		readonly string session = Programs.TempDir();
		readonly string repository = Programs.TempDir();
		readonly string content = Programs.TempDir();

		public DumpEngineTests()
		{
			Logger.ResetRegistredErrors();
			Logger.ResetRegistredWarnings();
			Logger.ResetRegistredInfos();
		}

		DumpParams Params()
		{
			return new DumpParams { m_sessionPath = session, m_repositoryUrl = repository, m_backupProfileName = "backup", m_backupOwnerGuid = "owner-guid", m_verboseLevel = 1 };
		}

		/// <summary>
		/// The admin owns reseller res1, which owns domain example.test with its site content.
		/// </summary>
		class Agent : PsaDumpagent
		{
			readonly string m_content;

			public Agent(DumpEnv env, FileNameStructureCreator fsCreator, string content) : base(env, fsCreator) { m_content = content; }

			public override string getDumpVersion() => "10.4";
			public override string getDumpFormat() => "panel";

			public override void dumpAdmin(Admin admin)
			{
				FsCreator.RegistryAdminObjectPath(admin, string.Empty);
				var reseller = new Reseller("2", "res1", "guid-r1");
				FsCreator.RegistryResellerObjectPath(reseller, admin);
				admin.resellers = new Resellers { reseller = new List<Reseller> { reseller } };
				var domain = new Domain("3", "example.test", "example.test", "guid-d", admin);
				FsCreator.RegistryDomainObjectPath(domain, reseller);
				reseller.domains = new Domains { domain = new List<Domain> { domain } };
				domain.domainuser = new DomainUser { contact = "Jo" };
				domain.phpSettings = new PhpSettings { settings = new List<NameValueElement> { new NameValueElement("memory_limit", "128M") } };
				domain.maillists = new MailLists();
				domain.preferences = new DomainPreferences { defualtDbServers = new DbServers() };
				domain.phosting = new DomainPhosting();
				FsCreator.RegistryPhostingObjectPath(domain.phosting, domain.id, domain);
				CreateContentBuilder().AddDirectoryToContent(domain.phosting, CidType.user_data, m_content, domain.phosting, "user-data");
			}

			public override void dumpServerInfo(MigrationDump dump) { dump.DumpInfo = new DumpInfo(); }
			public override List<Reseller> dumpResellers(string[] l) => new List<Reseller>();
			public override List<Client> dumpClients(string[] l) => new List<Client>();
			public override List<Domain> dumpDomains(string[] l, IDomainOwner o) => new List<Domain>();
			public override void dumpServerSettings(MigrationDump d) { }
			public override void suspendDomain(string d) { }
			public override void unsuspendDomain() { }
			public override void WaitForMailContentSave() { }
		}

		class Structure : PsaStructure
		{
			public Structure(CommonEnv env) : base(env) { }
			public override string[] GetResellers() => new[] { "res1" };
			public override string[] GetResellersFromId(string[] ids, out string[] missedIds) { missedIds = null; return ids; }
			public override string[] GetClients(string ownerLogin) => new string[0];
			public override string[] GetClientsFromId(string[] ids, out string[] missedIds) { missedIds = null; return ids; }
			public override string GetAccountNameFromId(string accountId) => null;
			public override string GetAccountParentId(string accountLogin) => "1";
			public override bool IsAdmin(string accountLogin) => accountLogin == "admin";
			public override bool IsClient(string accountLogin) => false;
			public override bool IsReseller(string accountLogin) => accountLogin == "res1";
			public override string[] GetDomains(string ownerLogin) => ownerLogin == "res1" ? new[] { "example.test" } : new string[0];
			public override string[] GetDomainsFromId(string[] ids, out string[] missedIds) { missedIds = null; return ids; }
			public override string GetDomainId(string domainName) => "3";
			public override string GetDomainAscName(string domainName) => domainName;
			public override string GetAdminId() => "1";
			public override string GetAdminGuid() => "guid-admin";
			public override string GetAdminName() => "admin";
			public override string[] GetAdminClients() => new string[0];
			public override string[] GetAdminDomains() => new string[0];
			public override string[] GetAllAccounts() => new[] { "admin", "res1" };
			public override string[] GetAllDomains() => new[] { "example.test" };
			public override string GetAccountGuid(string accountLogin) => "guid-" + accountLogin;
			public override string GetAccountId(string accountLogin) => "2";
			public override string GetDomainGuid(string domainName) => "guid-d";
			public override string[] GetAccountIps(string accountLogin) => new string[0];
			public override string GetAccountIpType(string accountLogin, string ipAddress) => "shared";
			public override IList<string> GetDomainIps(string domainName) => new List<string>();
			public override string GetDomainOwnerId(string domainName) => "2";
			public override IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName) => new List<string>();
			public override List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains) => new List<string>();
			public override bool IsDomainManagableByWebSrvMng(string domainName) => false;
		}

		/// <summary>
		/// The panel's dump env as 040 makes it: the main file is the admin's info file.
		/// </summary>
		class Env : DumpEnv
		{
			readonly string m_content;

			public Env(DumpParams p, string content) : base(p) { m_content = content; }

			public override Tuple<ulong, ulong> CalculateBackupSize(bool incrementalBackup, bool backupToFtp) => throw new NotSupportedException();
			protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator) => new Agent(this, fsCreator, m_content);
			protected override PsaStructure getPsaStructure() => new Structure(this);

			public override string getBackupMainXmlFilename()
			{
				var fsCreator = getFileStructureCreator();
				var admin = new Admin("1", "guid-admin", "admin");
				fsCreator.RegistryAdminObjectPath(admin, string.Empty);
				return fsCreator.GetObjectContentFileName(admin, "info", ".xml", true);
			}
		}

		XElement Load(string path) => XElement.Load(Path.Combine(repository, path));

		[Fact]
		public void ServerDumpIsSavedAsReferencedFilesWithSplitContent()
		{
			var random = new Random(1);
			var data = new byte[3000];
			random.NextBytes(data);
			Directory.CreateDirectory(Path.Combine(content, "httpdocs"));
			File.WriteAllBytes(Path.Combine(content, "httpdocs", "a.bin"), data);
			File.WriteAllText(Path.Combine(content, "index.html"), "<p>hi</p>");
			var p = Params();
			p.m_splitSize = 1024;
			var env = new Env(p, content);
			env.SelectAll();
			env.Dump();

			string main = File.ReadAllText(Path.Combine(session, "local-dump-name"));
			Assert.Matches(@"^backup_info_\d{10}\.xml$", main);
			Assert.Equal(main, env.MainDumpFileName);
			string label = main.Substring("backup_info_".Length, 10);
			Assert.Empty(Directory.GetDirectories(repository, ".transaction-*"));

			XElement dump = Load(main);
			Assert.Equal("migration-dump", dump.Name.LocalName);
			Assert.Equal("10.4", (string)dump.Attribute("dump-version"));
			XElement resellerInfo = dump.Element("admin").Element("resellers").Element("reseller-info");
			Assert.Equal("guid-r1", (string)resellerInfo.Attribute("guid"));
			Assert.Equal("resellers/res1/backup_info_" + label + ".xml", (string)resellerInfo.Attribute("path"));

			XElement domainInfo = Load("resellers/res1/backup_info_" + label + ".xml").Element("reseller").Element("domains").Element("domain-info");
			Assert.Equal("domains/example.test/backup_info_" + label + ".xml", (string)domainInfo.Attribute("path"));
			XElement domain = Load("resellers/res1/domains/example.test/backup_info_" + label + ".xml").Element("domain");
			Assert.Equal("example.test", (string)domain.Attribute("asc-name"));
			// php-settings follows domainuser (WriteAfter), not the fields of its own class after Site's.
			var names = domain.Elements().Select(e => e.Name.LocalName).ToList();
			Assert.Equal(new[] { "preferences", "maillists", "domainuser", "php-settings", "phosting" }, names);
			Assert.Equal("128M", domain.Element("php-settings").Element("setting").Value);
			// default-db-servers is written only for panels from 11.0.0 on.
			Assert.Empty(domain.Element("preferences").Elements());

			XElement cid = domain.Element("phosting").Element("content").Element("cid");
			Assert.Equal("user_data", (string)cid.Attribute("type"));
			Assert.Equal("resellers/res1/domains/example.test", (string)cid.Attribute("path"));
			var volumes = cid.Elements("content-file").Select(f => f.Value).ToList();
			Assert.True(volumes.Count >= 3);
			Assert.All(volumes, v => Assert.StartsWith("backup_user-data_" + label + ".zip.", v));
			Assert.All(volumes, v => Assert.True(new FileInfo(Path.Combine(repository, "resellers/res1/domains/example.test", v)).Length <= 1024));

			var restored = Programs.TempDir();
			var extracted = new List<string>();
			var cidObject = new Cid { path = (string)cid.Attribute("path") };
			cidObject.ContentFile.AddRange(volumes.Select(v => new ContentFile { Value = v }));
			env.Repository.UnpackCid(cidObject, restored, extracted);
			Assert.Equal(new[] { "httpdocs/a.bin", "index.html" }, extracted.OrderBy(f => f));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(restored, "httpdocs", "a.bin")));

			Assert.Equal("success", DumpEnv.writeExecuteResult(session, false));
		}

		[Fact]
		public void DumpOfNothingFailsAndLeavesNoFiles()
		{
			var env = new Env(Params(), content);
			Assert.Throws<BUFatalException>(() => env.Dump());

			Assert.Empty(Directory.GetFileSystemEntries(repository));
			Assert.Equal("error", DumpEnv.writeExecuteResult(session, true));
			XElement result = XElement.Load(Path.Combine(session, "migration.result"));
			Assert.Equal("false", (string)result.Attribute("local-dump-created"));
		}

		/// <summary>
		/// An increment packs only the files whose size or time changed since the last index; the
		/// archive holding the others becomes a dependency.
		/// </summary>
		[Fact]
		public void IncrementPacksChangedFilesOnly()
		{
			var env = new Env(Params(), content);
			string listing = Path.Combine(session, "listing"), index1 = Path.Combine(session, "index1"), index2 = Path.Combine(session, "index2");
			File.WriteAllText(Path.Combine(content, "a.txt"), "a");
			File.WriteAllText(Path.Combine(content, "b.txt"), "b");
			File.WriteAllText(listing, "a.txt\tf\t1\t100\t1\nb.txt\tf\t1\t100\t2\n");
			var dependencies = new SortedSet<string>();
			Cid full = env.AddToRepositoryIncrementally(CidType.user_data, listing, "", "", content, "d", "full", index1, dependencies, "", "");

			File.WriteAllText(Path.Combine(content, "b.txt"), "bb");
			File.WriteAllText(listing, "a.txt\tf\t1\t100\t1\nb.txt\tf\t2\t200\t2\n");
			Cid increment = env.AddToRepositoryIncrementally(CidType.user_data, listing, index1, "", content, "d", "inc", index2, dependencies, "", "");

			Assert.Equal(new[] { "d/full.zip" }, dependencies);
			var extracted = new List<string>();
			env.Repository.UnpackCid(increment, Programs.TempDir(), extracted);
			Assert.Equal(new[] { "b.txt" }, extracted);
			env.Repository.UnpackCid(full, Programs.TempDir(), extracted);
			Assert.Equal(new[] { "b.txt", "a.txt", "b.txt" }, extracted);
		}

		[Fact]
		public void MySqlDatabaseIsDumpedWithMysqldump()
		{
			string name = "psa_dumptest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (var db = new psaobsolete.PSAMySQLDatabase("localhost", "psa", "psa", 3306))
				try
				{
					db.execute("CREATE DATABASE " + name);
					db.execute("CREATE TABLE " + name + ".mailboxes (name VARCHAR(40))");
					db.execute("INSERT INTO " + name + ".mailboxes VALUES ('jo@example.test')");

					var env = new Env(Params(), content);
					var agent = new Agent(env, new FileNameStructureCreator("backup", "", null, null), content);
					var admin = new Admin("1", "guid-admin", "admin");
					agent.FsCreator.RegistryAdminObjectPath(admin, string.Empty);
					var database = new Database(name) { id = "7", type = new DatabaseTypeEntity(DatabaseType.MySql) };
					agent.FsCreator.RegistryDatabaseObjectPath(database, "7", "1", admin);
					var server = new DbServer { type = new DatabaseTypeEntity(DatabaseType.MySql), host = "localhost", port = "3306", dbAdmin = new DbAdmin { name = "psa", password = new Password("psa") } };

					DatabaseProvider provider = DatabaseProviders.getDatabaseProvider(server);
					Assert.Equal(new[] { "mailboxes" }, provider.GetTables(name, server));
					provider.dump(agent, database, null, server, new Dictionary<string, string>(), env.Params, null);

					Cid cid = database.content.cid.Single();
					Assert.Equal(CidType.sqldump, cid.type.Value);
					Assert.Equal("databases/" + name + "_7", cid.path);
					var restored = Programs.TempDir();
					var extracted = new List<string>();
					env.Repository.UnpackCid(cid, restored, extracted);
					string sql = File.ReadAllText(Path.Combine(restored, extracted.Single()));
					Assert.Contains("CREATE TABLE `mailboxes`", sql);
					Assert.Contains("'jo@example.test'", sql);
				}
				finally
				{
					db.execute("DROP DATABASE IF EXISTS " + name);
				}
		}
	}
}
