/*
 * Lists, backs up and restores mailbox messages over IMAP4 through MailKit, against a server fixed
 * at localhost:143. A single ImapClient is created on first use and reused: GetConnection
 * reconnects it when it has dropped or when a different account is asked for, and every folder
 * operation goes through it. Listing and backup name each message as user/folder/uid.flags, where
 * flags is the integer value of MailKit's MessageFlags, and selective backup parses that name back
 * into a folder and a UID. Restore keeps account and folder caches between DoRestoreMessage calls,
 * updates flags on messages it finds by Message-Id and appends the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

using MailMsgMigrMng;

using MimeKit;

namespace TCPmailsrvprovider
{
	// This IMAP4 mail service provider uses MailKit (http://www.mimekit.net/)
	public class IMAP4MailSrvProvider: MailSrvProvider
	{
		/// <summary>
		/// Set only by the constructor, so every connection goes to localhost on port 143.
		/// </summary>
		readonly string host;
		readonly ushort port;
		/// <summary>
		/// Created together with the client in Connect; BackupMessage reports skipped server data
		/// through it when a message fails to parse.
		/// </summary>
		ProtocolLogger protocolLogger;
		ImapClient connection;
		/// <summary>
		/// Account the open session is authenticated as; it stays null until the first successful
		/// login, which is what makes GetConnection connect the first time.
		/// </summary>
		CMailAccount connectionAccount;
		/// <summary>
		/// Restore state kept across DoRestoreMessage calls: the account whose folders are cached,
		/// its folders keyed by lower-cased full name, the folder currently open read-write, and
		/// that folder's messages keyed by Message-Id.
		/// </summary>
		CMailAccount currentRestoredAccount;
		Dictionary<string, IMailFolder> currentRestoredAccountFolders;
		IMailFolder currentRestoredFolder;
		Dictionary<string, IMessageSummary> currentRestoredFolderMessagesSummary;
		/// <summary>
		/// Only these flags are added or removed on existing messages during restore; Recent is
		/// left out, so it is applied only when a message is appended.
		/// </summary>
		readonly MessageFlags settableFlags = MessageFlags.Answered|MessageFlags.Deleted|MessageFlags.Draft|MessageFlags.Flagged|MessageFlags.Seen;
		/// <summary>
		/// Matches an ampersand, one or more base64-style characters (comma in place of slash) and
		/// a closing dash; a bare "&amp;-" has no characters inside and is left untouched.
		/// </summary>
		readonly Regex smarterMailFilesystemFolderName = new Regex(@"&[A-Za-z0-9+,]+-");

		/// <summary>
		/// Used only for a first connection or a reconnect after a drop; switching to another
		/// account always gets a single attempt.
		/// </summary>
		public int MaxLoginAttempts { get; set; } = 1;

		/// <summary>
		/// In milliseconds, so the default is 300000, five minutes. It is copied to the client only
		/// when the client is created, so later changes do not reach an existing connection.
		/// </summary>
		public int TimeOut { get; set; } = 5 * 60 * 1000;

		public IMAP4MailSrvProvider(): base(
			MailSrvProviderFlags.MigRoot | MailSrvProviderFlags.MigSupportsMessagesBackupRestore | MailSrvProviderFlags.MigHandlesFlags ) {

			host = "localhost";
			port = 143;
		}

		public override string IdString { get { return "IMAP4"; } }
		public override bool Installed { get { return true; } }
		public override string Version { get { return IdString; } }
		/// <summary>
		/// Renders as "localhost:143" with the constructor's values.
		/// </summary>
		public override string DisplayName { get { return string.Format("{0}:{1}", host, port); } }
		public override int Priotity { get { return 16; } }

		public override void CloseObjects()
		{
		}

		public List<string> GetFolders(CMailAccount account)
		{
			var folders = new List<string>();
			// The '/' namespace with an empty path lists folders from the server's root.
			foreach (var folder in GetConnection(account).GetFolders(new FolderNamespace('/', "")))
				folders.Add(folder.FullName);

			return folders;
		}
		
		public void SelectFolder(CMailAccount account, string name)
		{
			GetConnection(account).GetFolder(name).Open(FolderAccess.ReadWrite);
		}

		/// <summary>
		/// Reports placeholder attributes and always succeeds: the root folder is the user name
		/// without domain, the size is 0 and the time is the Unix epoch.
		/// </summary>
		protected override bool GetMailboxAttributes( /* in */ CMailAccount account, /* out */ out string rootFolderName,
			out long size, out DateTime modificationTime)
		{
			rootFolderName = account.UserNameWithoutDomain;
			size = 0;
			modificationTime = new DateTime(1970, 1, 1);
			return true;
		}

		protected override void ListAccountMessages( /* in */ CMailAccount account)
		{
			try {
				ListFoldersMessages(account);
			} catch(Exception e) {
				// Errors that CanCotinueWork rejects are rethrown; all others are logged and the
				// account is treated as listed.
				if(!CanCotinueWork(e))
					throw;
				MailLogger.Warning($"Unable to list messages of mail account {account.UserNameWithoutDomain}: {e.Message}");
				MailLogger.Debug(e.ToString());
			}
		}

		void ListFoldersMessages(CMailAccount account)
		{
			foreach(var folder in GetConnection(account).GetFolders(new FolderNamespace('/', ""))) {
				// Checked before each folder, so a stop request takes effect between folders.
				CheckBreak();
				try {
					ListFolderMessages(account, folder);
				} catch(Exception e) {
					// A failing folder is logged and the loop goes on to the next folder; this
					// catch does not consult CanCotinueWork.
					MailLogger.Warning($"Unable to list messages of mail account {account.UserNameWithoutDomain} in folder {folder.FullName}: {e.Message}");
					MailLogger.Debug(e.ToString());
				}
			}
		}

		void ListFolderMessages(CMailAccount account, IMailFolder folder)
		{
			// Makes sure the shared client is connected before opening a folder that belongs to
			// it.
			GetConnection(account);
			folder.Open(FolderAccess.ReadOnly);
			try {
				var messagesUids = folder.Search(SearchQuery.All);
				var messagesSummary = folder.Fetch(messagesUids, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.Size);
				// Each entry is named user/folder/uid.flags; for example UID 42 with Seen|Flagged
				// (1|4) in INBOX gives ".../INBOX/42.5". BackupMessage builds the same name, and
				// BackupSelectedMessages reads the UID back from it.
				foreach(var messageSummary in messagesSummary)
				AddMessageToListing($"{account.UserNameWithoutDomain}/{folder.FullName}/{messageSummary.UniqueId.Id}.{(int)messageSummary.Flags.Value}", MailItemType.Message, (long)messageSummary.Size.Value, messageSummary.InternalDate.Value.DateTime);

			} finally {
				try {
					// Closes without expunging, so listing never removes messages marked Deleted.
					folder.Close(false);
				} catch(Exception e) {
					MailLogger.Debug($"Unable to close folder {folder.FullName} of mail account {account.UserNameWithoutDomain}: {e.Message}");
					MailLogger.Debug(e.ToString());
				}
			}
		}

		protected override void DoBackupMessages(CMailAccount account, MailBackupWriter dumper)
		{
			try {
				// Selective backup works from the include entries; otherwise every folder of the
				// account is dumped.
				if(IsSelectiveMessageBackup())
					BackupSelectedMessages(account, dumper);
				else
					BackupFoldersMessages(account, dumper);
			} catch(Exception e) {
				if(!CanCotinueWork(e))
					throw;
				MailLogger.Warning($"Unable to back up messages of mail account {account.UserNameWithoutDomain}: {e.Message}");
				MailLogger.Debug(e.ToString());
			}
		}

		void BackupSelectedMessages(CMailAccount account, MailBackupWriter dumper)
		{
			var accountName = account.UserNameWithoutDomain;
			IMailFolder folder = null;
			string skippedFolder = null;
			var messagesSummaryByUid = new Dictionary<uint, IMessageSummary>();
			// The pattern test fails on null, so the loop ends when GetNextIncludesEntry returns
			// null.
			while(GetNextIncludesEntry(accountName) is string entryName) {
				CheckBreak();
				// For an entry "INBOX/Sub/42.5" the folder is "INBOX/Sub"; backslashes from
				// Path.GetDirectoryName are turned back into the '/' IMAP delimiter.
				var folderName = Path.GetDirectoryName(entryName).Replace('\\', '/');
				// After a folder fails to open, its following entries are skipped; skipping stops
				// at the first entry from another folder.
				if(skippedFolder != null && folderName == skippedFolder)
					continue;
				skippedFolder = null;
				// A folder is opened and fetched only when the folder name changes, so entries
				// grouped by folder share one fetch; a folder that comes back later is opened and
				// fetched again.
				if(folder == null || folderName != folder.FullName) {
					try {
						if(folder != null) {
							folder.Close();
							folder = null;
							messagesSummaryByUid.Clear();
						}
						MailLogger.Debug($"Back up messages from folder {folderName}");
						var newFolder = GetConnection(account).GetFolder(folderName);
						newFolder.Open(FolderAccess.ReadOnly);
						var messagesUids = newFolder.Search(SearchQuery.All);
						var messagesList = newFolder.Fetch(messagesUids, MessageSummaryItems.UniqueId|MessageSummaryItems.InternalDate|MessageSummaryItems.Flags|MessageSummaryItems.Envelope);
						foreach(var message in messagesList)
							messagesSummaryByUid[message.UniqueId.Id] = message;					
						// Assigned only after the fetch succeeds, so a failed open leaves no
						// folder current and the next entry opens its folder from scratch.
						folder = newFolder;
					} catch(Exception e) {
						MailLogger.Warning($"Unable to back up messages from folder {folderName}: {e.Message}");
						MailLogger.Debug(e.ToString());
						skippedFolder = folderName;
						continue;
					}
				}

				try {
					// GetFileNameWithoutExtension drops the ".flags" part, so "42.5" yields UID
					// 42; a non-numeric name throws and lands in the general catch below.
					var uid = Convert.ToUInt32(Path.GetFileNameWithoutExtension(entryName));
					if(!messagesSummaryByUid.ContainsKey(uid)) {
						MailLogger.Debug($"Message #{uid} is not found in folder {folderName} of mail account {accountName}");
						continue;
					}
					BackupMessage(account, dumper, folder, messagesSummaryByUid[uid]);
				} catch(MessageNotFoundException e) {
					MailLogger.Debug($"Message {entryName} is not found, skip it.");
					MailLogger.Debug(e.ToString());
					// Messages that vanished or could not be read are reported through SkipEntry
					// with the account prefix, matching the listing name.
					SkipEntry($"{accountName}/{entryName}");
				} catch(Exception e) {
					if(!CanCotinueWork(e))
						throw;
					LogReadMessageFailed($"{account.UserName}/{entryName}", e.Message);
					MailLogger.Debug(e.ToString());
					SkipEntry($"{accountName}/{entryName}");
				}
			}
		}

		void BackupFoldersMessages(CMailAccount account, MailBackupWriter dumper)
		{
			foreach(var folder in GetConnection(account).GetFolders(new FolderNamespace('/', ""))) {
				try {
					BackupFolderMessages(account, dumper, folder);
				} catch(Exception e) {
					if(!CanCotinueWork(e))
						throw;
					MailLogger.Warning($"Unable to back up messages from folder {folder.FullName} of mail account {account.UserNameWithoutDomain}: {e.Message}");
					MailLogger.Debug(e.ToString());
				}
			}
		}

		void BackupFolderMessages(CMailAccount account, MailBackupWriter dumper, IMailFolder folder)
		{
			// The folder is opened read-only and closed in finally, so an exception thrown by
			// CanCotinueWork still leaves it closed.
			folder.Open(FolderAccess.ReadOnly);
			try {
				var messagesUids = folder.Search(SearchQuery.All);
				var messagesSummary = folder.Fetch(messagesUids, MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate | MessageSummaryItems.Flags | MessageSummaryItems.Envelope);
				foreach(var messageSummary in messagesSummary) {
					CheckBreak();
					try {
						BackupMessage(account, dumper, folder, messageSummary);
					} catch(MessageNotFoundException e) {
						MailLogger.Debug($"Message #{messageSummary.UniqueId.Id} is not found, skip it.");
						MailLogger.Debug(e.ToString());
					} catch(Exception e) {
						if(!CanCotinueWork(e))
							throw;
						MailLogger.Warning($"Unable to back up message #{messageSummary.UniqueId.Id} from folder {folder.FullName} of mail account {account.UserNameWithoutDomain}: {e.Message}");
						MailLogger.Debug(e.ToString());
					}
				}
			} finally {
				folder.Close();
			}
		}

		void BackupMessage(CMailAccount account, MailBackupWriter dumper, IMailFolder folder, IMessageSummary messageSummary)
		{
			MimeMessage mimeMessage;
			try {
				// A MIME parse failure is recorded through the protocol logger and then rethrown
				// to the caller's per-message handling.
				mimeMessage = folder.GetMessage(messageSummary.UniqueId);
			} catch(FormatException) {
				protocolLogger.LogServerSkippedData();
				throw;
			}
			// The backup message id is the UID as text; Message-Id and internal date come from the
			// fetched summary, which must include Envelope.
			var message = new MailMessage(messageSummary.UniqueId.Id.ToString());
			message.MessageId = messageSummary.Envelope.MessageId;
			message.InternalDate = messageSummary.InternalDate;
			message.SetFolderName(folder.FullName, "/");
			// Uses the same uid.flags name as the listing, with the flag value taken at the time
			// of the fetch.
			message.BodyPath = getMessageBodyPath(account.UserNameWithoutDomain, folder.FullName, $"{messageSummary.UniqueId.Id}.{(int)messageSummary.Flags.Value}");
			// The MIME bytes go into the dump as they are (8-bit mail too, CRLF line ends), through a temporary file.
			var content = MailMigratorMng.CreateTempFile("imap-message");
			try {
				mimeMessage.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, content);
				dumper.SaveMailMessageBodyFromFile(message.BodyPath, content);
			} finally {
				// Removes the temporary file whether or not saving the body succeeded.
				ixvarel.FileUtils.TryDeleteFile(content);
			}
			// Maps each MailKit flag that is set to its CIMAP4MailMessageFlags bit; unmapped flags
			// such as user-defined ones are dropped.
			message.MailMessageFlags = 0;
			if(0 < ((int)messageSummary.Flags.Value & (int)MessageFlags.Flagged))
				message.MailMessageFlags |= CIMAP4MailMessageFlags.IMAP4MsgFlagImportant;
			if(0 < ((int)messageSummary.Flags.Value & (int)MessageFlags.Seen))
				message.MailMessageFlags |= CIMAP4MailMessageFlags.IMAP4MsgFlagRead;
			if(0 < ((int)messageSummary.Flags.Value & (int)MessageFlags.Draft))
				message.MailMessageFlags |= CIMAP4MailMessageFlags.IMAP4MsgFlagDraft;
			if(0 < ((int)messageSummary.Flags.Value & (int)MessageFlags.Answered))
				message.MailMessageFlags |= CIMAP4MailMessageFlags.IMAP4MsgFlagReplied;
			if(0 < ((int)messageSummary.Flags.Value & (int)MessageFlags.Deleted))
				message.MailMessageFlags |= CIMAP4MailMessageFlags.IMAP4MsgFlagDeleted;
			if(0 < ((int)messageSummary.Flags.Value & (int)MessageFlags.Recent))
				message.MailMessageFlags |= CIMAP4MailMessageFlags.IMAP4MsgFlagRecent;
			dumper.DumpMessage(message);
		}

		protected override void DoRestoreMessage(CMailAccount account, MailMessage mailMessage, MailBackupReader mailBackupReader)
		{
			// The folder cache is rebuilt only when the account changes; any folder still open for
			// the previous account is closed first.
			if(currentRestoredAccount == null || account.UserNameWithoutDomain != currentRestoredAccount.UserNameWithoutDomain) {
				if(currentRestoredFolder != null) {
					currentRestoredFolder.Close();
					currentRestoredFolder = null;
				}
				currentRestoredAccountFolders = new Dictionary<string, IMailFolder>();
				foreach(var folder in GetConnection(account).GetFolders(new FolderNamespace('/', "")))
					currentRestoredAccountFolders[NormalizeSmarterMailFilesystemFolderName(folder.FullName)] = folder;
				currentRestoredAccount = account;
			}
			
			// Backup filesystem on SmarterMail contains folder names encoded in UTF-7-based encoding known as Mailbox Name Encoding (folder names of Maildir mailboxes should be encoded in UTF-8)
			var messageFolderName = DecodeSmarterMailFilesystemFolderName(mailMessage.GetFolderName("/"));
			var messageFolderNameForComparison = NormalizeSmarterMailFilesystemFolderName(messageFolderName);
			// The current folder is reused while consecutive messages target the same folder; on a
			// change it is closed, then found in the cache or created, and its messages are
			// fetched again.
			if(currentRestoredFolder == null || messageFolderNameForComparison != NormalizeSmarterMailFilesystemFolderName(currentRestoredFolder.FullName)) {
				if(currentRestoredFolder != null) {
					currentRestoredFolder.Close();
					currentRestoredFolder = null;
				}
				var folder = currentRestoredAccountFolders.ContainsKey(messageFolderNameForComparison)? 
					currentRestoredAccountFolders[messageFolderNameForComparison]:
					CreateFolder(account, messageFolderName, currentRestoredAccountFolders);
				folder.Open(FolderAccess.ReadWrite);
				var messagesUids = folder.Search(SearchQuery.All);
				var messagesSummary = folder.Fetch(messagesUids, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope);
				currentRestoredFolder = folder;
				currentRestoredFolderMessagesSummary = new Dictionary<string, IMessageSummary>();
				foreach(var message in messagesSummary)
					if(message.Envelope != null && message.Envelope.MessageId != null)
						currentRestoredFolderMessagesSummary[message.Envelope.MessageId] = message;
			}

			// The reverse of BackupMessage's mapping, from CIMAP4MailMessageFlags bits back to
			// MailKit flags.
			var messageFlags = MessageFlags.None;
			if(0 < ((int)mailMessage.MailMessageFlags & (int)CIMAP4MailMessageFlags.IMAP4MsgFlagRead))
				messageFlags |= MessageFlags.Seen;
			if(0 < ((int)mailMessage.MailMessageFlags & (int)CIMAP4MailMessageFlags.IMAP4MsgFlagReplied))
				messageFlags |= MessageFlags.Answered;
			if(0 < ((int)mailMessage.MailMessageFlags & (int)CIMAP4MailMessageFlags.IMAP4MsgFlagImportant))
				messageFlags |= MessageFlags.Flagged;
			if(0 < ((int)mailMessage.MailMessageFlags & (int)CIMAP4MailMessageFlags.IMAP4MsgFlagDeleted))
				messageFlags |= MessageFlags.Deleted;
			if(0 < ((int)mailMessage.MailMessageFlags & (int)CIMAP4MailMessageFlags.IMAP4MsgFlagDraft))
				messageFlags |= MessageFlags.Draft;
			if(0 < ((int)mailMessage.MailMessageFlags & (int)CIMAP4MailMessageFlags.IMAP4MsgFlagRecent))
				messageFlags |= MessageFlags.Recent;

			MimeMessage mimeMessage = null;
			// With no stored Message-Id the body is parsed first to get one from the MIME headers,
			// and the parsed message is reused for the append below.
			if(string.IsNullOrEmpty(mailMessage.MessageId))
			using(var messageStream = mailBackupReader.GetMailMessageBodyAsStream(mailMessage)) {
				mimeMessage = MimeMessage.Load(messageStream);
				mailMessage.MessageId = mimeMessage.MessageId;
			}
			// If the message exists, only flags are reconciled. Example: server Seen|Flagged,
			// backup Seen|Answered, giving AddFlags(Answered) and RemoveFlags(Flagged), both
			// limited to settableFlags.
			if(!string.IsNullOrEmpty(mailMessage.MessageId) && currentRestoredFolderMessagesSummary.ContainsKey(mailMessage.MessageId)) {
				var messageSummary = currentRestoredFolderMessagesSummary[mailMessage.MessageId];
				// Set flags
				if((~(int)messageSummary.Flags.Value & (int)messageFlags & (int)settableFlags) != 0)
					currentRestoredFolder.AddFlags(messageSummary.UniqueId, (MessageFlags)(~(int)messageSummary.Flags.Value & (int)messageFlags & (int)settableFlags), true);
				// Unset flags
				if((~(int)messageFlags & (int)messageSummary.Flags.Value & (int)settableFlags) != 0)
					currentRestoredFolder.RemoveFlags(messageSummary.UniqueId, (MessageFlags)(~(int)messageFlags & (int)messageSummary.Flags.Value & (int)settableFlags), true);
			} else {
				if(mimeMessage == null)
				using(var messageStream = mailBackupReader.GetMailMessageBodyAsStream(mailMessage)) {
					mimeMessage = MimeMessage.Load(messageStream);
				}
				// Uses the backup's internal date when it has one, otherwise the MIME Date header.
				currentRestoredFolder.Append(mimeMessage, messageFlags, mailMessage.InternalDate ?? mimeMessage.Date);
			}
		}

		/// <summary>
		/// Walks the path one '/' segment at a time from the root, reusing folders found in the
		/// account's cached map and creating the rest. For "A/B" with only "A" present, A is
		/// reused, B is created under it and "a/b" is cached.
		/// </summary>
		IMailFolder CreateFolder(CMailAccount account, string folderName, Dictionary<string, IMailFolder> existentFolders)
		{
			var topFolder = GetConnection(account).GetFolder("");
			foreach(var subFolderName in folderName.Split(new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries)) {
				// Full names are built with '/', which matches server folder names only where the
				// server's delimiter is '/'.
				var fullSubFolderName = string.IsNullOrEmpty(topFolder.FullName)? subFolderName: $"{topFolder.FullName}/{subFolderName}";
				var normalizedFullSubFolderName = NormalizeSmarterMailFilesystemFolderName(fullSubFolderName);
				if(currentRestoredAccountFolders.ContainsKey(normalizedFullSubFolderName))
					topFolder = currentRestoredAccountFolders[normalizedFullSubFolderName];
				else {
					MailLogger.Debug($"Create folder {fullSubFolderName}");
					topFolder = topFolder.Create(subFolderName, true); // Note: IMAP4 folder delimiters are server-specific!
					currentRestoredAccountFolders[normalizedFullSubFolderName] = topFolder;
				}
			}
			return topFolder;
		}

		ImapClient GetConnection(CMailAccount account)
		{
			// The first test short-circuits, so a null client is never dereferenced before the
			// first Connect.
			if(connectionAccount == null || !connection.IsConnected)
				Connect(account, MaxLoginAttempts);
			else if(connectionAccount.UserName != account.UserName)
				Connect(account, 1);
			return connection;
		}

		void Connect(CMailAccount account, int maxLoginAttempts)
		{
			// The client and its protocol logger are created once and reused for every later
			// connection.
			if(connection == null) {
				protocolLogger = new ProtocolLogger();
				connection = new ImapClient(protocolLogger);
				connection.Timeout = TimeOut;
			}
			// If maxLoginAttempts is zero or negative the loop body never runs and no connection
			// is made.
			for(var attempt = 0; attempt < maxLoginAttempts; ++attempt)
				try {
					if(connection.IsConnected)
						connection.Disconnect(connection.IsAuthenticated);
					MailLogger.Debug($"Connect to {account.UserNameWithoutDomain}@{host}:{port}");
					connection.Connect(host, port, SecureSocketOptions.None);
					connection.Authenticate(account.UserNameWithDomain, account.UserPassword);
					connectionAccount = account;
					break;
				} catch(Exception e) {
					MailLogger.Debug($"Unable to connect to {account.UserNameWithoutDomain}@{host}:{port}: {e.Message}");
					MailLogger.Debug(e.ToString());
					// Waits one second between attempts; the last failure is rethrown with
					// connectionAccount unchanged.
					if(attempt < maxLoginAttempts - 1) {
						Thread.Sleep(1000);
						continue;
					}
					throw;
				}
		}

		string DecodeSmarterMailFilesystemFolderName(string folderName)
		{
			return smarterMailFilesystemFolderName.Replace(folderName, match => {
				// Strips the leading "&" and trailing "-" and turns ',' back into '/', giving
				// standard base64 text.
				var substr = match.Value.Substring(1, match.Value.Length - 2).Replace(',', '/');
				// Pads to a multiple of four characters: three characters get one "=", six get
				// two.
				if(substr.Length % 4 != 0)
					substr += new string('=', 4 - substr.Length % 4);
				// The decoded bytes are read as big-endian UTF-16.
				return Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(substr));
			});
		}

		string NormalizeSmarterMailFilesystemFolderName(string folderName)
		{
			// ToLower uses the current culture, so case folding follows that culture's rules.
			return folderName.ToLower();
		}
	}
}
