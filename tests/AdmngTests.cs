/*
 * Runs admng as a process against a registry folder whose only value, Store, points at the
 * directory store ad.xml in the same folder. Every run binds with a domain login and password
 * before its command, and Account reads the store afresh to check what each command wrote.
 * Passwords are kept in the store as the lowercase hex SHA-256 of their UTF-8 bytes, 64
 * characters.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
	public class AdmngTests
	{
		/// <summary>
		/// One temporary folder is both the registry root and the home of ad.xml.
		/// </summary>
		readonly string registry = Programs.TempDir();
		readonly string store;

		/// <summary>
		/// A domain example.test of its own, with only its admin account, in the AD stand-in's store.
		/// </summary>
		public AdmngTests()
		{
			store = Path.Combine(registry, "ad.xml");
			string hash;
			// x2 writes each of the 32 hash bytes as two lowercase hex digits.
			using (var sha = SHA256.Create())
				hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("Admin-Pass1")).Select(b => b.ToString("x2")));
			File.WriteAllText(store, "<domain name=\"example.test\"><user guid=\"0c5a8f6e-0000-4000-8000-000000000001\" cn=\"Administrator\" sAMAccountName=\"Administrator\" enabled=\"true\" password=\"" + hash + "\"/></domain>");
			// The registry folder keeps one folder per key, in lower case, with the key's values
			// in values.xml.
			string key = Path.Combine(registry, "LocalMachine", "software", "stand-ins", "active directory");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Store\" type=\"string\">" + store + "</value></values>");
		}

		(int exitCode, string output) AdmngAs(string login, string password, params string[] args)
		{
			// The bind arguments come first, then the command's own.
			return Programs.Run("admng", registry, new[] { "--domain-name=example.test", "--domain-login=" + login, "--domain-password=" + password }.Concat(args).ToArray());
		}

		(int exitCode, string output) Admng(params string[] args)
		{
			return AdmngAs("Administrator", "Admin-Pass1", args);
		}

		XElement Account(string name)
		{
			// Users and groups alike match by sAMAccountName; null when absent, and an exception
			// if two share the name.
			return XDocument.Load(store).Root.Elements().SingleOrDefault(e => (string)e.Attribute("sAMAccountName") == name);
		}

		[Fact]
		public void UserLivesThroughItsCommandsAndGroup()
		{
			Assert.Equal(0, Admng("--user-name=jdoe", "--add-user", "--user-password=Pw-1", "--user-comment=A user", "--user-fullname=John Doe", "--user-cannot-change-password=false").exitCode);
			// A new user may log on over RDP: the program prints 1 and a newline.
			Assert.Equal((0, "1\n"), Admng("--user-name=jdoe", "--get-user-rdp-logon"));
			// Each command only has to succeed here; the attributes are checked together after the
			// loop.
			foreach (string[] command in new[]
			{
				new[] { "--set-user-homedir", @"--new-user-homedir=C:\Users\jdoe" },
				new[] { "--set-user-password", "--new-user-password=Pw-2" },
				new[] { "--set-user-fullname", "--new-user-fullname=J. Doe" },
				new[] { "--set-user-comment", "--new-user-comment=" },
				new[] { "--set-user-flag-cannot-change-password" },
				new[] { "--set-user-flag-password-never-expires" },
				new[] { "--allow-user-rdp-logon", "--allow=false" },
			})
				Assert.Equal(0, Admng(new[] { "--user-name=jdoe" }.Concat(command).ToArray()).exitCode);
			Assert.Equal((0, "0\n"), Admng("--user-name=jdoe", "--get-user-rdp-logon"));
			XElement user = Account("jdoe");
			Assert.Equal(@"C:\Users\jdoe", (string)user.Attribute("homeDirectory"));
			Assert.Equal("J. Doe", (string)user.Attribute("displayName"));
			// An empty comment removes description rather than writing an empty one.
			Assert.Null(user.Attribute("description"));
			Assert.Equal("true", (string)user.Attribute("userCannotChangePassword"));
			Assert.Equal("true", (string)user.Attribute("passwordNeverExpires"));

			// The new password binds; a disabled account does not.
			Assert.Equal(0, AdmngAs("jdoe", "Pw-2", "--user-name=jdoe", "--get-user-rdp-logon").exitCode);
			Assert.Equal(0, Admng("--user-name=jdoe", "--enable-user", "--enable=false").exitCode);
			// Exit code 1 is a failed bind: the right password of a disabled account no longer
			// authenticates.
			Assert.Equal(1, AdmngAs("jdoe", "Pw-2", "--user-name=jdoe", "--get-user-rdp-logon").exitCode);

			Assert.Equal(0, Admng("--group-name=web", "--add-group", "--group-comment=Web users").exitCode);
			Assert.Equal(0, Admng("--group-name=web", "--add-group-member", "--member-name=jdoe").exitCode);
			Assert.Equal(0, Admng("--user-name=jdoe", "--rename-user", "--new-user-name=jsmith").exitCode);
			Assert.Equal(0, Admng("--group-name=web", "--rename-group", "--new-group-name=webusers").exitCode);
			user = Account("jsmith");
			Assert.Equal("jsmith", (string)user.Attribute("cn"));
			// Renaming also rewrites cn and userPrincipalName, the latter as name@domain.
			Assert.Equal("jsmith@example.test", (string)user.Attribute("userPrincipalName"));
			XElement group = Account("webusers");
			Assert.Equal(("webusers", "Web users"), ((string)group.Attribute("cn"), (string)group.Attribute("description")));
			// Members are held by guid, so the membership survives both renames.
			Assert.Equal((string)user.Attribute("guid"), (string)group.Element("member").Attribute("guid"));

			Assert.Equal(0, Admng("--group-name=webusers", "--remove-group-member", "--member-name=jsmith").exitCode);
			Assert.Null(Account("webusers").Element("member"));
			Assert.Equal(0, Admng("--user-name=jsmith", "--remove-user").exitCode);
			Assert.Equal(0, Admng("--group-name=webusers", "--remove-group").exitCode);
			Assert.Null(Account("jsmith"));
			Assert.Null(Account("webusers"));
		}

		[Fact]
		public void WrongDomainPasswordEndsWithOne()
		{
			var (code, output) = AdmngAs("Administrator", "wrong", "--user-name=jdoe", "--add-user", "--user-password=Pw-1");
			Assert.Equal(1, code);
			Assert.Contains("The user name or password is incorrect.", output);
			// The failed bind creates nothing.
			Assert.Null(Account("jdoe"));
		}
	}
}
