/*
 * Tests the dump engine with temporary session, repository and content directories, which xUnit
 * creates anew for each test instance. The first test builds an admin, reseller and domain tree
 * and registers each object's path in a FileNameStructureCreator. It then packs a content folder
 * into split volumes inside a repository transaction and serializes the tree. It checks the chain
 * of info files, their element order and the volume sizes, and unpacks the volumes again. The
 * second test packs a full archive and then an increment from two listings, and checks the
 * dependency set and what each archive holds.
 */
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
	/// The dump engine (041): BackupDumpSerializer saves a dump into the repository, which packs
	/// content in split volumes and increments (DumpEnv.Dump with the real agent: PanelDumpTests).
	/// </summary>
	public class DumpEngineTests
	{
		readonly string session = Programs.TempDir();
		readonly string repository = Programs.TempDir();
		readonly string content = Programs.TempDir();

		/// <summary>
		/// The logger's registered messages are reset through static calls, so each test starts
		/// without those of tests run earlier in the process.
		/// </summary>
		public DumpEngineTests()
		{
			Logger.ResetRegistredErrors();
			Logger.ResetRegistredWarnings();
			Logger.ResetRegistredInfos();
		}

		/// <summary>
		/// The session and repository point at this instance's temporary directories; the split
		/// size keeps its default unless a test sets it.
		/// </summary>
		DumpParams Params()
		{
			return new DumpParams { m_sessionPath = session, m_repositoryUrl = repository, m_backupProfileName = "backup", m_backupOwnerGuid = "owner-guid", m_verboseLevel = 1 };
		}

		/// <summary>
		/// The panel's dump env as 040 makes it: the main file is the admin's info file. The tests
		/// give the objects (no agent, no structure) and run the serializer and the repository.
		/// </summary>
		class Env : DumpEnv
		{
			public Env(DumpParams p) : base(p) { }

			/// <summary>
			/// CalculateBackupSize throws, so any call to it fails the test; a null agent and
			/// structure are returned because the tests supply the objects themselves.
			/// </summary>
			public override Tuple<ulong, ulong> CalculateBackupSize(bool incrementalBackup, bool backupToFtp) => throw new NotSupportedException();
			protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator) => null;
			protected override PsaStructure getPsaStructure() => null;

			/// <summary>
			/// The admin is registered with an empty path in the env's own structure creator, so
			/// its info file name is the one the first test expects as backup_info_ followed by ten
			/// digits and .xml.
			/// </summary>
			public override string getBackupMainXmlFilename()
			{
				var fsCreator = getFileStructureCreator();
				var admin = new Admin("1", "guid-admin", "admin");
				fsCreator.RegistryAdminObjectPath(admin, string.Empty);
				return fsCreator.GetObjectContentFileName(admin, "info", ".xml", true);
			}
		}

		/// <summary>
		/// The path is relative to the repository root.
		/// </summary>
		XElement Load(string path) => XElement.Load(Path.Combine(repository, path));

		/// <summary>
		/// The admin owns reseller res1, which owns domain example.test with its site content: the
		/// serializer writes each in its info file, referenced from its owner's, and the content
		/// goes into the repository in split volumes.
		/// </summary>
		[Fact]
		public void DumpIsSavedAsReferencedFilesWithSplitContent()
		{
			// The seed makes the 3000 bytes the same on every run. Random bytes hardly compress,
			// so with a split size of 1024 the archive needs at least ceil(3000/1024) = 3 volumes,
			// which the check on volumes.Count relies on.
			var random = new Random(1);
			var data = new byte[3000];
			random.NextBytes(data);
			Directory.CreateDirectory(Path.Combine(content, "httpdocs"));
			File.WriteAllBytes(Path.Combine(content, "httpdocs", "a.bin"), data);
			File.WriteAllText(Path.Combine(content, "index.html"), "<p>hi</p>");
			var p = Params();
			p.m_splitSize = 1024;
			var env = new Env(p);
			// Each object is registered relative to its owner, in the order admin, reseller,
			// domain, phosting. This yields the directories resellers/res1 and
			// resellers/res1/domains/example.test that the assertions below read.
			var fsCreator = new FileNameStructureCreator("backup", "", null, null);
			var admin = new Admin("1", "guid-admin", "admin");
			fsCreator.RegistryAdminObjectPath(admin, string.Empty);
			var reseller = new Reseller("2", "res1", "guid-r1");
			fsCreator.RegistryResellerObjectPath(reseller, admin);
			admin.resellers = new Resellers { reseller = new List<Reseller> { reseller } };
			var dom = new Domain("3", "example.test", "example.test", "guid-d", admin);
			fsCreator.RegistryDomainObjectPath(dom, reseller);
			reseller.domains = new Domains { domain = new List<Domain> { dom } };
			dom.domainuser = new DomainUser { contact = "Jo" };
			dom.phpSettings = new PhpSettings { settings = new List<NameValueElement> { new NameValueElement("memory_limit", "128M") } };
			dom.maillists = new MailLists();
			dom.preferences = new DomainPreferences { defualtDbServers = new DbServers() };
			dom.phosting = new DomainPhosting();
			fsCreator.RegistryPhostingObjectPath(dom.phosting, dom.id, dom);
			// Content and serialization happen inside one transaction; after the commit no
			// .transaction-* directory may remain in the repository.
			env.Repository.BeginTransaction();
			// The name "user-data" becomes the volume prefix backup_user-data_<label>.zip.
			new ContentBuilder(env, fsCreator).AddDirectoryToContent(dom.phosting, CidType.user_data, content, dom.phosting, "user-data");
			var serializer = new BackupDumpSerializer(env, new MigrationDump { DumpVersion = "10.4", admin = admin }, fsCreator, "owner-guid", "server");
			serializer.Serialize();
			env.Repository.CommitTransaction();

			string main = serializer.MainDumpFileName;
			Assert.Matches(@"^backup_info_\d{10}\.xml$", main);
			// The label is the ten digits after backup_info_; for backup_info_1234567890.xml it is
			// 1234567890. The reseller's and domain's info files and the content volumes reuse the
			// same label.
			string label = main.Substring("backup_info_".Length, 10);
			Assert.Empty(Directory.GetDirectories(repository, ".transaction-*"));

			XElement dump = Load(main);
			Assert.Equal("migration-dump", dump.Name.LocalName);
			Assert.Equal("10.4", (string)dump.Attribute("dump-version"));
			XElement resellerInfo = dump.Element("admin").Element("resellers").Element("reseller-info");
			Assert.Equal("guid-r1", (string)resellerInfo.Attribute("guid"));
			// Each info path is relative to the directory of the file that references it. The
			// domain file is therefore named domains/example.test/... but is loaded from
			// resellers/res1/domains/example.test/....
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
			// Volume names are relative to the cid's path, and no single volume may exceed the
			// 1024-byte split size.
			Assert.All(volumes, v => Assert.True(new FileInfo(Path.Combine(repository, "resellers/res1/domains/example.test", v)).Length <= 1024));

			var restored = Programs.TempDir();
			var extracted = new List<string>();
			// A Cid is rebuilt from the XML alone, to show that the path and volume names suffice
			// for UnpackCid, which appends each extracted relative name to the list.
			var cidObject = new Cid { path = (string)cid.Attribute("path") };
			cidObject.ContentFile.AddRange(volumes.Select(v => new ContentFile { Value = v }));
			env.Repository.UnpackCid(cidObject, restored, extracted);
			Assert.Equal(new[] { "httpdocs/a.bin", "index.html" }, extracted.OrderBy(f => f));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(restored, "httpdocs", "a.bin")));
		}

		/// <summary>
		/// An increment packs only the files whose size or time changed since the last index; the
		/// archive holding the others becomes a dependency.
		/// </summary>
		[Fact]
		public void IncrementPacksChangedFilesOnly()
		{
			var env = new Env(Params());
			// Listing lines are tab-separated: name, type f, then three numbers. Between the two
			// runs b.txt's content and its two middle numbers change.
			string listing = Path.Combine(session, "listing"), index1 = Path.Combine(session, "index1"), index2 = Path.Combine(session, "index2");
			File.WriteAllText(Path.Combine(content, "a.txt"), "a");
			File.WriteAllText(Path.Combine(content, "b.txt"), "b");
			File.WriteAllText(listing, "a.txt\tf\t1\t100\t1\nb.txt\tf\t1\t100\t2\n");
			var dependencies = new SortedSet<string>();
			// With no previous index every listed file is packed, and index1 is written for the
			// next run.
			Cid full = env.AddToRepositoryIncrementally(CidType.user_data, listing, "", "", content, "d", "full", index1, dependencies, "", "");

			File.WriteAllText(Path.Combine(content, "b.txt"), "bb");
			File.WriteAllText(listing, "a.txt\tf\t1\t100\t1\nb.txt\tf\t2\t200\t2\n");
			// Compared with index1, only b.txt is packed; the unchanged a.txt stays in the full
			// archive, which enters the dependency set as d/full.zip.
			Cid increment = env.AddToRepositoryIncrementally(CidType.user_data, listing, index1, "", content, "d", "inc", index2, dependencies, "", "");

			Assert.Equal(new[] { "d/full.zip" }, dependencies);
			var extracted = new List<string>();
			env.Repository.UnpackCid(increment, Programs.TempDir(), extracted);
			Assert.Equal(new[] { "b.txt" }, extracted);
			// The extracted list is not cleared, so the full archive's a.txt and b.txt follow the
			// increment's b.txt.
			env.Repository.UnpackCid(full, Programs.TempDir(), extracted);
			Assert.Equal(new[] { "b.txt", "a.txt", "b.txt" }, extracted);
		}
	}
}
