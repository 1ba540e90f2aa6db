using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace Tests
{
	/// <summary>
	/// PSAMailBackup and PSAMailRestore against the dovecot that stubs/setup starts (IMAP on
	/// 127.0.0.1:143). These tests use the accounts mail1, mail2 and mail3@example.test.
	/// </summary>
	public class MailBackupRestoreTests
	{
		const string Password = "Mail-Pass1";

		/// <summary>
		/// mail3: a plain message and an 8-bit one in INBOX, one in Work/Projects, one in Sent,
		/// with flags.
		/// </summary>
		static readonly (string folder, MessageFlags flags, string raw)[] Mail3 =
		{
			("INBOX", MessageFlags.Seen | MessageFlags.Flagged, Raw("<plain@example.test>", "Plain", "7bit", "Hello.")),
			("INBOX", MessageFlags.Answered, Raw("<8bit@example.test>", "Umlaut", "8bit", "Grüße aus Köln, 25 €.")),
			("Work/Projects", MessageFlags.Seen | MessageFlags.Draft, Raw("<project@example.test>", "Plan", "7bit", "The plan.")),
			("Sent", MessageFlags.None, Raw("<sent@example.test>", "Sent", "7bit", "Sent text.")),
		};

		internal static string Raw(string id, string subject, string encoding, string body)
		{
			return "From: a@example.test\r\nTo: mail3@example.test\r\nSubject: " + subject + "\r\nMessage-ID: " + id +
				"\r\nDate: Mon, 07 Dec 2026 10:00:00 +0000\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n" +
				"Content-Transfer-Encoding: " + encoding + "\r\n\r\n" + body + "\r\n";
		}

		internal static ImapClient Connect(string user)
		{
			var client = new ImapClient();
			client.Connect("127.0.0.1", 143, SecureSocketOptions.None);
			client.Authenticate(user + "@example.test", Password);
			return client;
		}

		/// <summary>
		/// Deletes every folder but INBOX and every message of INBOX.
		/// </summary>
		internal static void Empty(string user)
		{
			using (var client = Connect(user))
			{
				foreach (var folder in client.GetFolders(client.PersonalNamespaces[0]).OrderByDescending(f => f.FullName.Length))
					if (folder.FullName != "INBOX")
						folder.Delete();
				client.Inbox.Open(FolderAccess.ReadWrite);
				client.Inbox.AddFlags(client.Inbox.Search(SearchQuery.All), MessageFlags.Deleted, true);
				client.Inbox.Expunge();
				client.Disconnect(true);
			}
		}

		internal static void Put(string user, params (string folder, MessageFlags flags, string raw)[] messages)
		{
			using (var client = Connect(user))
			{
				foreach (var m in messages)
				{
					var folder = client.GetFolder(client.PersonalNamespaces[0]);
					foreach (string level in m.folder.Split('/'))
						folder = folder.GetSubfolders().FirstOrDefault(f => f.Name == level) ?? folder.Create(level, true);
					var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.raw)));
					folder.Append(message, m.flags);
				}
				client.Disconnect(true);
			}
		}

		/// <summary>
		/// Each message of the mailbox as "folder flags Message-ID", its bytes by Message-ID, and
		/// its name in a listing (user/folder/uid.flags, the flags without Recent).
		/// </summary>
		internal static (List<string> messages, Dictionary<string, string> raw, List<string> names) Read(string user)
		{
			var messages = new List<string>();
			var names = new List<string>();
			var raw = new Dictionary<string, string>();
			using (var client = Connect(user))
			{
				foreach (var folder in client.GetFolders(client.PersonalNamespaces[0]))
				{
					folder.Open(FolderAccess.ReadOnly);
					foreach (var summary in folder.Fetch(folder.Search(SearchQuery.All), MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope))
					{
						messages.Add(folder.FullName + " " + (summary.Flags.Value & ~MessageFlags.Recent) + " " + summary.Envelope.MessageId);
						names.Add(user + "/" + folder.FullName + "/" + summary.UniqueId.Id + "." + (int)(summary.Flags.Value & ~MessageFlags.Recent));
						using (var stream = folder.GetStream(summary.UniqueId))
						using (var bytes = new MemoryStream())
						{
							stream.CopyTo(bytes);
							raw[summary.Envelope.MessageId ?? ""] = Encoding.UTF8.GetString(bytes.ToArray());
						}
					}
					folder.Close();
				}
				client.Disconnect(true);
			}
			messages.Sort();
			names.Sort(StringComparer.Ordinal);
			return (messages, raw, names);
		}

		internal static string Accounts(string dir, string name, params (string user, string password)[] accounts)
		{
			string file = Path.Combine(dir, name);
			File.WriteAllText(file, "<Accounts><Domain Name=\"example.test\">" +
				string.Concat(accounts.Select(a => "<Account Name=\"" + a.user + "\" Pwd=\"" + a.password + "\"/>")) + "</Domain></Accounts>");
			return file;
		}

		/// <summary>
		/// Backup of three accounts, the first with a wrong password: it is reported and the others
		/// are backed up. Restore into the emptied mailboxes, the first account with a wrong password:
		/// it is reported as an error of its own task, and the next account gets back the same
		/// messages (the 8-bit body byte for byte), folders and flags.
		/// </summary>
		[Fact]
		public void BackupThenRestoreGivesBackMessagesFoldersAndFlags()
		{
			string dir = Programs.TempDir();
			Empty("mail2");
			Empty("mail3");
			Put("mail2", ("INBOX", MessageFlags.Seen, Raw("<mail2@example.test>", "Two", "7bit", "For mail2.")));
			Put("mail3", Mail3);
			// A message without Message-ID is restored too.
			Put("mail3", ("INBOX", MessageFlags.Seen, Raw("<none>", "No id", "7bit", "Without id.").Replace("Message-ID: <none>\r\n", "")));
			var before = Read("mail3");
			Assert.Equal(5, before.messages.Count);

			string dump = Path.Combine(dir, "mail.zip");
			var backup = Programs.Run("PSAMailBackup", null, "--dump-file=" + dump, "--provider=IMAP4",
				"--account-file=" + Accounts(dir, "backup.xml", ("mail1", "wrong"), ("mail2", Password), ("mail3", Password)),
				"--logpath=" + Path.Combine(dir, "logs"));
			Assert.True(backup.exitCode == 0, backup.output);
			Assert.Contains("Warning:Unable to back up messages of mail account mail1: Authentication failed", backup.output);
			var zip = new ixvarel.Zipper(dump, true);
			Assert.Equal(6, zip.readXml("MailMigrator.xml").GetElementsByTagName("MessageFile").Count);
			zip.Close();

			Empty("mail2");
			Empty("mail3");
			string dumpFiles = Path.Combine(dir, "dumps.txt");
			File.WriteAllText(dumpFiles, dump + "\n");
			// Restore goes to the panel's mail server: SmarterMail from version 100 on is reached through IMAP4.
			var restore = Programs.Run("PSAMailRestore", Programs.RegistryCopy(@"SOFTWARE\Zalnotor\PSA Config\Config\Packages\mailserver", "", "smartermail",
				@"SOFTWARE\Stand-ins\Mail Manager", "ProductVersion", "100.0"), "--dump-files=" + dumpFiles,
				"--account-file=" + Accounts(dir, "restore.xml", ("mail2", "wrong"), ("mail3", Password)),
				"--logpath=" + Path.Combine(dir, "logs"));
			Assert.True(restore.exitCode == 0, restore.output);
			int start = restore.output.IndexOf("TaskStart:Restore of mail2@example.test");
			int error = restore.output.IndexOf("Error:Mail account mail2@example.test was restored with 1 errors");
			int end = restore.output.IndexOf("TaskEnd:Restore of mail2@example.test");
			Assert.True(0 <= start && start < error && error < end, restore.output);
			Assert.Contains("TaskEnd:Restore of mail3@example.test", restore.output);

			var after = Read("mail3");
			Assert.Equal(before.messages, after.messages);
			Assert.Equal(before.raw["8bit@example.test"], after.raw["8bit@example.test"]);
			Assert.Contains("Grüße aus Köln, 25 €.", after.raw["8bit@example.test"]);
			Assert.Empty(Read("mail2").messages);
			Empty("mail3");
		}

		/// <summary>
		/// A selective backup takes the messages that the includes file lists of mail1 and mail3,
		/// also the first of mail3, after mail2 of which it lists nothing.
		/// </summary>
		[Fact]
		public void SelectiveBackupTakesTheListedMessagesOfEachAccount()
		{
			string dir = Programs.TempDir();
			foreach (string user in new[] { "mail1", "mail2", "mail3" })
			{
				Empty(user);
				Put(user, ("INBOX", MessageFlags.Seen, Raw("<" + user + "@example.test>", user, "7bit", "For " + user + ".")));
			}
			Put("mail3", Mail3);
			string includes = Path.Combine(dir, "includes.txt");
			File.WriteAllLines(includes, Read("mail1").names.Concat(Read("mail3").names));

			string dump = Path.Combine(dir, "mail.zip");
			var backup = Programs.Run("PSAMailBackup", null, "--dump-file=" + dump, "--provider=IMAP4", "--includes-file=" + includes,
				"--account-file=" + Accounts(dir, "backup.xml", ("mail1", Password), ("mail2", Password), ("mail3", Password)),
				"--logpath=" + Path.Combine(dir, "logs"));
			Assert.True(backup.exitCode == 0, backup.output);
			var zip = new ixvarel.Zipper(dump, true);
			Assert.Equal(6, zip.readXml("MailMigrator.xml").GetElementsByTagName("MessageFile").Count);
			zip.Close();
			foreach (string user in new[] { "mail1", "mail2", "mail3" })
				Empty(user);
		}

		/// <summary>
		/// The listing names the account's folder and each message as account/folder/uid.flags.
		/// </summary>
		[Fact]
		public void ListingNamesEachMessage()
		{
			string dir = Programs.TempDir();
			Empty("mail3");
			Put("mail3", Mail3);
			string listing = Path.Combine(dir, "listing.txt");
			var run = Programs.Run("PSAMailBackup", null, "--listing-file=" + listing,
				"--account-file=" + Accounts(dir, "accounts.xml", ("mail3", Password)), "--logpath=" + Path.Combine(dir, "logs"));
			Assert.True(run.exitCode == 0, run.output);

			var lines = File.ReadAllLines(listing).Select(l => l.Split('\t')).ToList();
			Assert.Equal(new[] { "mail3", "d" }, lines[0].Take(2));
			// The flags' number of the name without Recent, which depends on the sessions that saw the message.
			Assert.Equal(Read("mail3").names, lines.Skip(1).Select(l => l[0].Substring(0, l[0].LastIndexOf('.') + 1) + (int.Parse(l[0].Substring(l[0].LastIndexOf('.') + 1)) & ~(int)MessageFlags.Recent)).OrderBy(n => n, StringComparer.Ordinal));
			Assert.All(lines.Skip(1), l => Assert.Equal("f", l[1]));
			Empty("mail3");
		}
	}
}
