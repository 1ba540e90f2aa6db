using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MailKit;
using Mailbox = MailStore.Mailbox;
using MailStore.Mailboxes;
using Xunit;
using static Tests.MailBackupRestoreTests;

namespace Tests
{
	/// <summary>
	/// PSAMailBackup and PSAMailRestore with the other mail providers: POP3 and SMTP on dovecot and
	/// the SMTP stand-in, and the Windows mail servers whose stores stubs/setup lays out under var/
	/// (the tests put mail there for the account mail4@example.test). A restore goes to the panel's
	/// mail server, the registry's Packages\mailserver.
	/// </summary>
	public class MailProvidersTests
	{
		const string MailServer = @"SOFTWARE\Zalnotor\PSA Config\Config\Packages\mailserver";
		static readonly string Var = Path.Combine(Programs.Bin, "..", "var");

		static (int exitCode, string output) Backup(string dir, string provider)
		{
			return Programs.Run("PSAMailBackup", null, "--dump-file=" + Path.Combine(dir, "mail.zip"), "--provider=" + provider,
				"--account-file=" + Accounts(dir, "accounts.xml", ("mail4", "Mail-Pass1")), "--logpath=" + Path.Combine(dir, "logs"));
		}

		/// <summary>
		/// Restores the dump of Backup on the panel's mail server mailServer (none: null).
		/// </summary>
		static (int exitCode, string output) Restore(string dir, string mailServer)
		{
			File.WriteAllText(Path.Combine(dir, "dumps.txt"), Path.Combine(dir, "mail.zip") + "\n");
			return Programs.Run("PSAMailRestore", Programs.RegistryCopy(MailServer, "", mailServer), "--dump-files=" + Path.Combine(dir, "dumps.txt"),
				"--account-file=" + Path.Combine(dir, "accounts.xml"), "--logpath=" + Path.Combine(dir, "logs"));
		}

		/// <summary>
		/// The dump's messages as "folder flags", sorted.
		/// </summary>
		static List<string> Dumped(string dir)
		{
			var zip = new ixvarel.Zipper(Path.Combine(dir, "mail.zip"), true);
			try
			{
				return XDocument.Parse(zip.readXml("MailMigrator.xml").OuterXml).Descendants("MessageFile")
					.Select(m => (string)m.Attribute("Folder") + " " + (string)m.Attribute("Flags")).OrderBy(m => m, StringComparer.Ordinal).ToList();
			}
			finally
			{
				zip.Close();
			}
		}

		/// <summary>
		/// The files of a folder tree as "relative path: content", sorted, the files of the given names left out.
		/// </summary>
		static List<string> Files(string root, params string[] skipped)
		{
			return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => !skipped.Contains(Path.GetFileName(f)))
				.Select(f => f.Substring(root.Length + 1) + ": " + File.ReadAllText(f)).OrderBy(f => f, StringComparer.Ordinal).ToList();
		}

		static string Message(string id, string body)
		{
			return "From: a@example.test\r\nTo: mail4@example.test\r\nSubject: " + id + "\r\nMessage-ID: <" + id + "@example.test>\r\n\r\n" + body + "\r\n";
		}

		/// <summary>
		/// POP3 and IMAP4 back up the INBOX of dovecot (a line ".", a dot-stuffed line and an 8-bit
		/// body as they were, CRLF line ends); restored where the panel names no mail server, the
		/// account is found by the SMTP provider (VRFY), which delivers each message again through
		/// the SMTP stand-in.
		/// </summary>
		[Theory]
		[InlineData("POP3")]
		[InlineData("IMAP4")]
		public void BackupAndSmtpRestoreGiveBackTheMessages(string provider)
		{
			string dir = Programs.TempDir();
			Empty("mail4");
			Put("mail4", ("INBOX", MessageFlags.None, Raw("<pop1@example.test>", "Dots", "7bit", "A line:\r\n.\r\n.starts with a dot.")),
				("INBOX", MessageFlags.None, Raw("<pop2@example.test>", "Umlaut", "8bit", "Grüße aus Köln, 25 €.")));
			var before = Read("mail4");

			var backup = Backup(dir, provider);
			Assert.True(backup.exitCode == 0, backup.output);
			if (provider == "POP3")
				Assert.Contains("2 messages in mail account mail4@example.test on POP3", backup.output);
			Empty("mail4");
			var restore = Restore(dir, null);
			Assert.True(restore.exitCode == 0, restore.output);
			Assert.Contains("TaskEnd:Restore of mail4@example.test", restore.output);

			var after = Read("mail4");
			Assert.Equal(before.messages, after.messages);
			Assert.Equal(before.raw, after.raw);
			Empty("mail4");
		}

		/// <summary>
		/// Merak: the account's folders with their flags (imapindex.dat) into a dump, then restored
		/// into the emptied account, where the server's IMAP service (dovecot) lists the account's
		/// folders and the provider writes the flags into the indexes that the server made anew.
		/// </summary>
		[Fact]
		public void MerakBackupAndRestoreGiveBackMessagesAndFlags()
		{
			string dir = Programs.TempDir(), domain = Path.Combine(Var, "merak", "mail", "example.test"), account = Path.Combine(domain, "mail4");
			try
			{
				// A message file and its line in the folder's index: name, size, flags (Seen 2, Replied 4, Sent 0x80).
				Action<string, string, string, int> put = (folder, name, message, flags) =>
				{
					Directory.CreateDirectory(Path.Combine(account, folder));
					File.WriteAllText(Path.Combine(account, folder, name + ".imap"), message);
					File.AppendAllText(Path.Combine(account, folder, "imapindex.dat"), name + "," + message.Length + "," + flags + "\n");
				};
				put("inbox", "20261201001", Message("mk1", "One."), 6);
				put("inbox", "20261201002", Message("mk2", "Two."), 4);
				put("Sent", "20261201003", Message("mk3", "Three."), 0x82);
				var before = Files(account);

				var backup = Backup(dir, "MerakMailServer");
				Assert.True(backup.exitCode == 0, backup.output);
				Assert.Equal(new[] { @"Sent \Seen $Sent", @"inbox \Answered", @"inbox \Seen \Answered" }, Dumped(dir));

				Directory.Delete(account, true);
				Directory.CreateDirectory(account);
				Empty("mail4");
				using (var client = Connect("mail4"))
					client.GetFolder(client.PersonalNamespaces[0]).Create("Sent", true);
				var restore = Restore(dir, "merak");
				Assert.True(restore.exitCode == 0, restore.output);
				Assert.Contains("Restore of 1 mail accounts finished", File.ReadAllText(Path.Combine(dir, "logs", "PSAMail.log")));
				Assert.Equal(before, Files(account));
			}
			finally
			{
				if (Directory.Exists(domain))
					Directory.Delete(domain, true);
				Empty("mail4");
			}
		}

		/// <summary>
		/// MailEnable: the account's folders (Contacts left out) and their flags (_index.xml) into a
		/// dump; restored into the emptied account, the messages come back in their folders. (Their
		/// flags would be written into the indexes that MailEnable's IMAP service makes anew when the
		/// folders are opened; dovecot, the IMAP service here, makes none.)
		/// </summary>
		[Fact]
		public void MailEnableBackupKeepsFlagsAndRestoreGivesBackMessages()
		{
			string dir = Programs.TempDir(), domain = Path.Combine(Var, "mailenable", "Postoffices", "example.test");
			string account = Path.Combine(domain, "MAILROOT", "mail4");
			try
			{
				foreach (string folder in new[] { "Inbox", "Sent", "Contacts" })
					Directory.CreateDirectory(Path.Combine(account, folder));
				File.WriteAllText(Path.Combine(account, "Inbox", "1.mai"), Message("me1", "One."));
				File.WriteAllText(Path.Combine(account, "Inbox", "2.mai"), Message("me2", "Two."));
				File.WriteAllText(Path.Combine(account, "Sent", "3.mai"), Message("me3", "Three."));
				File.WriteAllText(Path.Combine(account, "Contacts", "4.mai"), Message("me4", "A contact."));
				File.WriteAllText(Path.Combine(account, "Inbox", "_index.xml"),
					@"<MESSAGES><ELEMENT ID=""1.mai""><FLAGSTATUS>\Seen \Flagged</FLAGSTATUS></ELEMENT><ELEMENT ID=""2.mai""><FLAGSTATUS>\Answered</FLAGSTATUS></ELEMENT></MESSAGES>");
				File.WriteAllText(Path.Combine(account, "Sent", "_index.xml"), @"<MESSAGES><ELEMENT ID=""3.mai""><FLAGSTATUS>\Seen</FLAGSTATUS></ELEMENT></MESSAGES>");
				var before = Files(account, "_index.xml", "4.mai");

				var backup = Backup(dir, "MailEnable");
				Assert.True(backup.exitCode == 0, backup.output);
				Assert.Equal(new[] { @"Inbox \Answered", @"Inbox \Seen \Flagged", @"Sent \Seen" }, Dumped(dir));

				Directory.Delete(account, true);
				Directory.CreateDirectory(Path.Combine(account, "Inbox"));
				var restore = Restore(dir, "mailenable");
				Assert.True(restore.exitCode == 0, restore.output);
				Assert.Contains("TaskEnd:Restore of mail4@example.test", restore.output);
				Assert.Equal(before, Files(account));
			}
			finally
			{
				if (Directory.Exists(domain))
					Directory.Delete(domain, true);
				Empty("mail4");
			}
		}

		/// <summary>
		/// SmarterMail (its MailStore API): the account's folders, messages (an 8-bit one) and flags
		/// into a dump, then restored into the account emptied to its Inbox.
		/// </summary>
		[Fact]
		public void SmarterMailBackupAndRestoreGiveBackMessagesAndFlags()
		{
			string dir = Programs.TempDir(), domain = Path.Combine(Var, "smartermail", "Domains", "example.test");
			string mail = Path.Combine(domain, "users", "mail4", "Mail");
			Func<List<string>> read = () =>
			{
				var manager = new MailboxManager("mail4@example.test", mail);
				var messages = new List<string>();
				foreach (string name in manager.MailboxNames)
				{
					Mailbox mailbox = manager.GetMailbox(name);
					for (int i = 1; mailbox.GetMessage(i) != null; i++)
					{
						string text = null;
						mailbox.GetMessage(i).GetText(ref text);
						messages.Add(name + " " + mailbox.GetMessage(i).Flags + " " + text);
					}
				}
				messages.Sort(StringComparer.Ordinal);
				return messages;
			};
			try
			{
				var store = new MailboxManager("mail4@example.test", mail);
				Mailbox inbox = store.CreateMailbox("Inbox");
				inbox.AppendMessage(@"\Seen \Flagged", new DateTime(2026, 12, 1), Message("sm1", "Grüße aus Köln."));
				inbox.AppendMessage(@"\Answered", new DateTime(2026, 12, 2), Message("sm2", "Two."));
				inbox.Save();
				Mailbox projects = store.CreateMailbox("Work/Projects");
				projects.AppendMessage(@"\Seen \Draft", new DateTime(2026, 12, 3), Message("sm3", "The plan."));
				projects.Save();
				store.Save();
				var before = read();
				Assert.Equal(3, before.Count);

				var backup = Backup(dir, "SmarterMail");
				Assert.True(backup.exitCode == 0, backup.output);
				Assert.Equal(new[] { @"Inbox \Answered", @"Inbox \Seen \Flagged", @"Work/Projects \Seen \Draft" }, Dumped(dir));

				Directory.Delete(domain, true);
				var empty = new MailboxManager("mail4@example.test", mail);
				empty.CreateMailbox("Inbox");
				empty.Save();
				var restore = Restore(dir, "smartermail");
				Assert.True(restore.exitCode == 0, restore.output);
				Assert.Contains("Restore of 1 mail accounts finished", File.ReadAllText(Path.Combine(dir, "logs", "PSAMail.log")));
				Assert.Equal(before, read());
			}
			finally
			{
				if (Directory.Exists(domain))
					Directory.Delete(domain, true);
			}
		}

		/// <summary>
		/// SmarterMail Remote neither backs up nor restores: its dump holds no messages of the
		/// account, and a restore on it reports that it cannot restore.
		/// </summary>
		[Fact]
		public void SmarterMailRemoteDumpsAccountsOnlyAndRestoresNone()
		{
			string dir = Programs.TempDir();
			var backup = Backup(dir, "SmarterMail Remote");
			Assert.True(backup.exitCode == 0, backup.output);
			Assert.Empty(Dumped(dir));
			var restore = Restore(dir, "smartermail_remote");
			Assert.True(restore.exitCode == 0, restore.output);
			Assert.Contains("Provider 'SmarterMail Remote' cannot restore messages", restore.output);
		}
	}
}
