/*
 * Backs up and restores the mailboxes of a mail server by working directly on each account's
 * folders on disk, using the server's COM objects only to find those folders. The static
 * constructor picks whichever of two registry paths exists. The instance constructor reads the
 * version there to choose one of two ProgID families, and Installed is false when any of the three
 * resulting types is null. OpenDomain and OpenAccount feed getMailAccountFolder, which gives the
 * root for listing, backup and restore. Backup walks .imap and .tmp files with flags taken from
 * each folder's imapindex.dat. RegisterRestoredMessages later rewrites those index flags after
 * restore.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;

using System.IO;

using MailMsgMigrMng;

using TCPmailsrvprovider;
namespace Merakmailsrvprovider
{
	/// <summary>
	/// Values of the account's U_AccountType property; getMailAccountFolder treats atIMAPPOP and
	/// atIMAP as IMAP accounts and anything else as non-IMAP.
	/// </summary>
	internal enum MerakAccountType : int
	{
		atPOP3 = 0,
		atIMAPPOP = 1,
		atIMAP = 2
	}
	public class MerakMailSrvProvider : MailSrvProvider
	{
		private System.Type apiClass = null;
		private System.Type accountClass = null;
		private System.Type domainClass = null;
		/// <summary>
		/// Opens the 32-bit view of HKLM, so the server's keys are read from that view even in a
		/// 64-bit process; the key is static and shared by every instance.
		/// </summary>
		private static Microsoft.Win32.RegistryKey m_baseRegistryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
		/// <summary>
		/// Set once by the static constructor; stays null when neither candidate key exists, and
		/// the constructor then leaves all three COM types null.
		/// </summary>
		private static readonly string s_merakSettingsRegistryPath;
		/// <summary>
		/// Candidates are tried in array order and the first key that opens wins, so the first path
		/// takes precedence when both exist.
		/// </summary>
		static MerakMailSrvProvider()
		{
			string[] possiblePathes = { @"SOFTWARE\IceWarp\IceWarp Server", @"SOFTWARE\IceWarp\Merak Mail Server" };
			foreach (string possiblePath in possiblePathes)
			{
				using (Microsoft.Win32.RegistryKey key = m_baseRegistryKey.OpenSubKey(possiblePath))
				{
					if (key != null)
					{
						s_merakSettingsRegistryPath = possiblePath;
						break;
					}
				}
			}
		}

		public MerakMailSrvProvider()
			: base(MailSrvProviderFlags.PROVIDE_IMAP | MailSrvProviderFlags.PROVIDE_POP3)
		{
			// Check, if the Merak executable is present
			if (s_merakSettingsRegistryPath == null)
			{
				// Returning here leaves apiClass, accountClass and domainClass null, which makes
				// Installed report false.
				return;
			}

			// In some versions we need to use the MerakCOM.API classes or IceWarpServer.API classes
			if (getMerakVersion().Major < 10)
			{
				this.apiClass = GetTypeFromProgID("MerakCOM.APIObject");
				this.accountClass = GetTypeFromProgID("MerakCOM.AccountObject");
				this.domainClass = GetTypeFromProgID("MerakCOM.DomainObject");
			}
			else
			{
				this.apiClass = GetTypeFromProgID("IceWarpServer.APIObject");
				this.accountClass = GetTypeFromProgID("IceWarpServer.AccountObject");
				this.domainClass = GetTypeFromProgID("IceWarpServer.DomainObject");
			}
		}

		/// <summary>
		/// Returns the raw "Version" registry string, or null when the key can't be opened; the
		/// cast throws if the value is stored as something other than a string.
		/// </summary>
		private static string getVersion()
		{
			using (Microsoft.Win32.RegistryKey key = m_baseRegistryKey.OpenSubKey(s_merakSettingsRegistryPath))
			{
				if (key != null)
				{
					return (string)key.GetValue("Version");
				}
			}

			return null;
		}

		/// <summary>
		/// Parsed once per process and cached; a failed parse is cached as 0.0 too, so it is not
		/// retried.
		/// </summary>
		private static System.Version m_merakVersion = null;
		private static System.Version getMerakVersion()
		{
			if (m_merakVersion == null)
			{
				try
				{
					string version = getVersion();
					if (version == null)
					{
						throw new ForeignMigratorCore.MigratorException("Cannot read IceWarp version from registry.");
					}

					// Takes the first run of dot-separated numbers, e.g. "11.4.2 build" gives
					// "11.4.2", whose Major is 11; Regex.Match never returns null, and an
					// unmatched result has zero captures.
					System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(version, @"(\d+(?:\.\d+)+)");
					if (match == null || match.Captures.Count == 0)
					{
						throw new ForeignMigratorCore.MigratorException(string.Format("Wrong IceWarp version format in registry: {0}", version));
					}

					m_merakVersion = new Version(match.Captures[0].Value);
				}
				catch (Exception e)
				{
					// Any failure, including a version string with more than four parts that the
					// Version constructor rejects, is logged and turned into 0.0 instead of being
					// thrown.
					MailLogger.HandleException(e, false, true);
					m_merakVersion = new Version(0, 0);
				}
			}

			return m_merakVersion;
		}

		/// <summary>
		/// Reads the "InstallDir" value; used by getMailDir only as a last fallback for the mailbox
		/// root.
		/// </summary>
		private static string getInstallDir()
		{
			using (Microsoft.Win32.RegistryKey key = m_baseRegistryKey.OpenSubKey(s_merakSettingsRegistryPath))
			{
				if (key != null)
				{
					return (string)key.GetValue("InstallDir");
				}
			}

			return null;
		}

		/// <summary>
		/// Cached per instance only after a lookup succeeds; every failing lookup throws and is
		/// retried on the next call.
		/// </summary>
		private string m_mailboxDir = null;
		private string getMailDir()
		{
			if (m_mailboxDir != null)
			{
				return m_mailboxDir;
			}

			string mailbox_dir = null;

			// Creates a new API object through late binding. The storage property name is tried
			// first and the older name second, and errors from either lookup are swallowed so the
			// next source can be tried.
			object apiObject = apiClass.InvokeMember(
					string.Empty,
					System.Reflection.BindingFlags.CreateInstance |
					System.Reflection.BindingFlags.Public |
					System.Reflection.BindingFlags.Instance,
					null, null, null
				);
			try
			{
				mailbox_dir = apiClass.InvokeMember("GetProperty",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
					null, apiObject, new object[] { "C_System_Storage_Dir_MailPath" }) as string;
			}
			catch (Exception ex)
			{
				MailLogger.IgnoreError(ex);
			}

			if (mailbox_dir == null)
			{
				try
				{
					mailbox_dir = apiClass.InvokeMember("GetProperty",
						System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
						null, apiObject, new object[] { "C_MailPath" }) as string;
				}
				catch (Exception ex)
				{
					MailLogger.IgnoreError(ex);
				}
			}

			// Only when both API properties gave null does it fall back to the install directory
			// with "mail" appended; that directory must exist, or the account lookup fails here.
			if (mailbox_dir == null)
			{
				// Try to use the installation directory instead
				mailbox_dir = getInstallDir();
				if (mailbox_dir == null || mailbox_dir == string.Empty || !System.IO.Directory.Exists(mailbox_dir))
				{
					throw new MailSrvProviderAccounException("Can not find mailbox path (IntstallDir) ");
				}

				// Append subfolder, usually called 'mail'
				if (mailbox_dir != null)
				{
					mailbox_dir = System.IO.Path.Combine(mailbox_dir, "mail");
				}
			}

			// An empty string returned by the API passes the null checks above and is rejected
			// only here.
			if (mailbox_dir == null || mailbox_dir == string.Empty)
			{
				throw new MailSrvProviderAccounException("Can not find mailbox path ");
			}

			m_mailboxDir = mailbox_dir;
			return m_mailboxDir;
		}

		/// <summary>
		/// True only when all three COM types were resolved and the version value can be read; any
		/// exception is logged at debug level and reported as false.
		/// </summary>
		public override bool Installed
		{
			get
			{
				try
				{
					if (this.apiClass == null || this.accountClass == null || this.domainClass == null)
					{
						return false;
					}

					return (getVersion() != null);
				}
				catch (Exception ex)
				{
					if (ex != null)
					{
						MailLogger.Debug("MerakMailSrvProvider::Installed", ex.Message);
					}
				}

				return false;
			}
		}
		public override string IdString { get { return "MerakMailServer"; } }
		public override string Version
		{
			get
			{
				return getVersion();
			}
		}

		public override string DisplayName
		{
			get
			{
				// For example, it gives "MerakMailServer v.11.4.2" when the registry version
				// string is "11.4.2".
				return string.Format("{0} v.{1}", IdString, Version);
			}
		}

		public override int Priotity
		{
			get
			{
				return 30;
			}
		}

		/// <summary>
		/// Succeeds whenever any of OpenAccount's lookup strategies returns an account object.
		/// </summary>
		protected override bool DoCheckAccount(CMailAccount MailAccount)
		{
			if (OpenAccount(MailAccount) == null)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Creates a domain object and calls Open on it; the cast requires Open to return a bool,
		/// and a false result yields null.
		/// </summary>
		protected object OpenDomain(string domainname)
		{
			object domainObject = null;

			domainObject = System.Activator.CreateInstance(this.domainClass);
			object result = this.domainClass.InvokeMember("Open",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
					null, domainObject, new object[] { domainname });
			if (!(bool)result)
			{
				domainObject = null;
			}
			return domainObject;
		}

		/// <summary>
		/// When the account's domain opens, the account is looked up by short user name, then by
		/// full name. Otherwise it tries the full UserName on a fresh account object. If Open
		/// returns false there, it walks every domain from the API in index order and tries
		/// OpenAccount with UserName in each.
		/// </summary>
		protected object OpenAccount(CMailAccount MailAccount)
		{
			object domainObject = null;
			object accountObject = null;

			domainObject = OpenDomain(MailAccount.DomainName);
			if (domainObject != null)
			{
				accountObject = this.domainClass.InvokeMember("OpenAccount",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
					null, domainObject, new object[1] { MailAccount.UserNameWithoutDomain });

				if (accountObject == null)
				{
					accountObject = this.domainClass.InvokeMember("OpenAccount",
						System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
						null, domainObject, new object[1] { MailAccount.UserNameWithDomain });
				}
			}
			else
			{
				bool domainObjectFound = true;

				accountObject = System.Activator.CreateInstance(this.accountClass);

				object result = this.accountClass.InvokeMember("Open",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
					null, accountObject, new object[1] { MailAccount.UserName });

				if (!(bool)result)
				{
					domainObjectFound = false;

					object api = System.Activator.CreateInstance(this.apiClass);

					int dcount = (int)this.apiClass.InvokeMember("GetDomainCount",
						System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
						null, api, null);

					// The loop stops as soon as accountObject is non-null after a domain has been
					// tried, or when all dcount domains have been tried.
					for (int n = 0; n < dcount && domainObjectFound == false; n++)
					{
						object resultx = this.apiClass.InvokeMember("GetDomain",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
							null, api, new object[1] { n });
						if (resultx != null)
						{
							string domainname = (string)resultx;

							domainObject = OpenDomain(domainname);
							if (domainObject != null)
							{
								accountObject = this.domainClass.InvokeMember("OpenAccount",
									System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
									null, domainObject, new object[1] { MailAccount.UserName });
							}

							if (accountObject != null)
							{
								domainObjectFound = true;
							}
						}
					}
				}

				// If neither the direct open nor the domain scan succeeded, the created account
				// object is discarded so callers see null.
				if (!domainObjectFound)
				{
					accountObject = null;
				}
			}
			return accountObject;
		}

		private string getMailAccountFolder(CMailAccount MailAccount, out bool IsIMap)
		{
			IsIMap = false;
			string mailboxPath = getMailDir();

			object objAccount = OpenAccount(MailAccount);
			string accountFolder = string.Empty;
			if (objAccount != null)
			{
				accountFolder = (string)this.accountClass.InvokeMember("GetProperty",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
					null, objAccount, new object[1] { "U_MailBoxPath" });
				int accountType = (int)this.accountClass.InvokeMember("GetProperty",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
					null, objAccount, new object[1] { "U_AccountType" });
				IsIMap = (accountType == (int)MerakAccountType.atIMAP || accountType == (int)MerakAccountType.atIMAPPOP);
			}
			if (accountFolder == null || accountFolder == string.Empty)
			{
				mailboxPath = null;
			}
			else if (System.IO.Path.IsPathRooted(accountFolder))
			{
				mailboxPath = accountFolder;
			}
			else
			{
				mailboxPath = System.IO.Path.Combine(mailboxPath, accountFolder);
			}

			if (mailboxPath == null || mailboxPath == string.Empty)
			{
				throw new MailSrvProviderAccounException(
					string.Format("Can not find mailbox path for account {0} on {1}", MailAccount.DisplayName, DisplayName)
				);
			}
			return mailboxPath;
		}

		/// <summary>
		/// For IMAP accounts an empty or "inbox" Box maps to root\inbox, and another Box maps to
		/// root\~Box when that exists, otherwise root\Box. For non-IMAP accounts the account root
		/// is returned whatever Box is. The resulting directory is created when missing.
		/// </summary>
		private string getMailAccountBoxFolder(CMailAccount MailAccount, string Box, out bool IsIMap)
		{
			bool toInbox = string.IsNullOrEmpty(Box) || Box.Equals("inbox", StringComparison.OrdinalIgnoreCase);

			string mailboxPath = getMailAccountFolder(MailAccount, out IsIMap);

			if (IsIMap)
			{
				if (toInbox)
				{
					mailboxPath = System.IO.Path.Combine(mailboxPath, "inbox");
				}
				else
				{
					// check, whether system folder is under any other known forms of pathes
					string specialFolderPath = System.IO.Path.Combine(mailboxPath, "~" + Box);
					// Both candidate paths are checked so that a Box containing ".." or a rooted
					// path can't resolve outside the account root; such a Box throws before
					// anything is created.
					ensureInsideFolder(mailboxPath, specialFolderPath, Box);
					if (System.IO.Directory.Exists(specialFolderPath))
					{
						return specialFolderPath;
					}

					// Spam and junk always use the "~" form and are created on demand, so restored
					// spam never lands in a plain "spam" folder.
					if (Box.Equals("spam", StringComparison.OrdinalIgnoreCase) ||
						Box.Equals("junk", StringComparison.OrdinalIgnoreCase))
					{
						System.IO.Directory.CreateDirectory(specialFolderPath);
						return specialFolderPath;
					}

					string boxPath = System.IO.Path.Combine(mailboxPath, Box);
					ensureInsideFolder(mailboxPath, boxPath, Box);
					mailboxPath = boxPath;
				}
			}

			if (!System.IO.Directory.Exists(mailboxPath))
			{
				System.IO.Directory.CreateDirectory(mailboxPath);
			}

			return mailboxPath;
		}

		private static void ensureInsideFolder(string baseFolder, string path, string Box)
		{
			string basePath = System.IO.Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
			string fullPath = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new MailSrvProviderAccounException(
					string.Format("Folder '{0}' is outside of the account mailbox", Box)
				);
			}
		}

		/// <summary>
		/// size is always reported as 0. The folder name is the last segment of the account root,
		/// and a root that doesn't exist returns false with a zero DateTime.
		/// </summary>
		protected override bool GetMailboxAttributes(CMailAccount MailAccount, out string rootFolderName, out long size, out DateTime modificationTime)
		{
			bool isIMap = false;

			string rootFolder = getMailAccountFolder(MailAccount, out isIMap).TrimEnd('\\', '/');
			size = 0;
			rootFolderName = System.IO.Path.GetFileName(rootFolder);
			if (System.IO.Directory.Exists(rootFolder))
			{
				modificationTime = System.IO.Directory.GetLastWriteTime(rootFolder);
				return true;
			}

			modificationTime = new DateTime(0);
			return false;
		}

		/// <summary>
		/// szPathTrim keeps the root folder's own name in every listed path. For example, root
		/// D:\mail\dom\john has length 16 and name "john", so trim is 12 and entries start "john/".
		/// Only subfolders of the root are listed, so files lying directly in it are not.
		/// </summary>
		protected override void ListAccountMessages(CMailAccount MailAccount)
		{
			bool isIMap = false;

			string root = getMailAccountFolder(MailAccount, out isIMap).TrimEnd('\\', '/');

			string rootFolderName = System.IO.Path.GetFileName(root);

			int szPathTrim = root.Length - rootFolderName.Length;

			string[] subFolders = System.IO.Directory.GetDirectories(root);

			foreach (string subFolder in subFolders)
			{
				string fName = System.IO.Path.GetFileName(subFolder);
				if (fName == null)
				{
					continue;
				}
				try
				{
					ListFolder(new System.IO.FileInfo(subFolder), szPathTrim);
				}
				catch (Exception ex)
				{
					// A folder that fails to list is logged and skipped unless CanCotinueWork says
					// the error must stop the job.
					if (!CanCotinueWork(ex))
					{
						throw;
					}
					// log and skip this message
					MailLogger.Debug(
						string.Format("Unable to list IMAP directory '{0}', it will be excluded from backup: {1}", fName, ex.Message)
					);
				}
			}
		}

		/// <summary>
		/// Adds the directory itself first, then its .imap and .tmp files with their flags from
		/// this directory's own imapindex.dat, recursing into subdirectories as they are met.
		/// </summary>
		private void ListFolder(System.IO.FileSystemInfo dirInfo, int szPathTrim)
		{
			CheckBreak();
			string entryPath = dirInfo.FullName.Substring(szPathTrim).Replace('\\', '/');
			AddMessageToListing(entryPath, MailItemType.MAIL_ITEM_TYPE_DIR, 0, dirInfo.LastWriteTime);
			Hashtable flags = doLoadImapFlags(dirInfo.FullName);
			System.Collections.Generic.IEnumerable<string> entries = System.IO.Directory.EnumerateFileSystemEntries(dirInfo.FullName, "*", System.IO.SearchOption.TopDirectoryOnly);
			foreach (string entry in entries)
			{
				try
				{
					System.IO.FileInfo info = new System.IO.FileInfo(entry);
					bool isDir = (info.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory;

					if (isDir)
					{
						ListFolder(info, szPathTrim);
						continue;
					}

					// message extensions are either 'imap' for messages or 'tmp' for drafts
					if ((string.Compare(System.IO.Path.GetExtension(entry), ".imap", true) != 0) &&
						(string.Compare(System.IO.Path.GetExtension(entry), ".tmp", true) != 0))
					{
						continue;
					}

					// The flags value is appended as an extra extension, e.g. john/inbox/x.imap
					// with flags 34 becomes john/inbox/x.imap.34, so a change in flags alone
					// changes the listed entry.
					entryPath = string.Format("{0}.{1}", entry.Substring(szPathTrim).Replace('\\', '/'), getMailMessageFlags(entry, flags));
					AddMessageToListing(entryPath, MailItemType.MAIL_ITEM_TYPE_FILE, info.Length, info.LastWriteTime);
				}
				catch (Exception ex)
				{
					if (!CanCotinueWork(ex))
					{
						throw;
					}
					// log and skip this message
					MailLogger.Debug(
						string.Format("Unable to access file '{0}', it will be excluded from backup: {1}", entry, ex.Message)
					);
				}
			}
		}

		protected override void DoBackupMessages(CMailAccount MailAccount, MailBackupWriter Dumper)
		{
			bool isIMap = false;

			string root = getMailAccountFolder(MailAccount, out isIMap).TrimEnd('\\', '/');

			int msgCount = 0;
			int errCount = 0;

			if (System.IO.Directory.Exists(root))
			{
				// A selective backup restores only entries named by the include list; otherwise
				// the whole tree under the root is copied.
				if (IsSelectiveMessageBackup())
				{
					backupMessagesByList(MailAccount, Dumper, root, ref msgCount, ref errCount);
				}
				else
				{
					doBackupMessages(root, null, ref msgCount, ref errCount, MailAccount, Dumper);
				}
			}
			LogMessageCount(msgCount, MailAccount);
		}

		//
		// loads IMAP flags for selected folder
		//
		private Hashtable doLoadImapFlags(string path)
		{
			Hashtable flags = new Hashtable();
			path = System.IO.Path.Combine(path, "imapindex.dat");
			if (System.IO.File.Exists(path))
			{
				try
				{
					using (StreamReader f = new StreamReader(path))
					{
						string line;
						while ((line = f.ReadLine()) != null)
						{
							string[] entry = line.Split(',');
							if (entry.Length >= 3)
							{
								if (!flags.Contains(entry[0].ToLower()))
								{
									try
									{
										flags.Add(entry[0].ToLower(), int.Parse(entry[2]));
									}
									catch (Exception ex)
									{
										if (!(ex is FormatException))
										{
											MailLogger.HandleException(ex, false, true);
										}
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					MailLogger.HandleException(ex, false, true);
				}
			}
			return flags;
		}

		//
		// saves IMAP flags for selected folder
		//
		private void doSaveImapFlags(string path, StringDictionary flags)
		{

			path = System.IO.Path.Combine(path, "imapindex.dat");
			try
			{
				// read entries from the restred index
				using (StreamReader f = new StreamReader(path))
				{
					using (StreamWriter t = new StreamWriter(path + ".new"))
					{
						string line;
						while ((line = f.ReadLine()) != null)
						{
							string mailID;
							string[] entry = line.Split(',');
							if (entry.Length >= 3)
							{
								mailID = entry[0];
								if (flags.ContainsKey(mailID))
								{
									CIMAP4MailMessageFlags mailFlags = MailMessage.GetMailMessageFlagsFromString(flags[mailID]);
									entry[2] = mailMessageFlagsToInt(mailFlags).ToString();
								}
								else
								{
									MailLogger.Debug(string.Format("No message #{0} flags in cache", mailID));
								}
							}
							// Lines with fewer than three fields are written back unchanged.
							line = string.Join(",", entry);
							t.WriteLine(line);
						}
					}
				}
				if (System.IO.File.Exists(path + ".old"))
				{
					System.IO.File.Delete(path + ".old");
				}
				System.IO.File.Move(path, path + ".old");
				System.IO.File.Move(path + ".new", path);
			}
			catch (Exception ex)
			{
				MailLogger.HandleException(ex, false, true);
			}
			finally
			{
				if (System.IO.File.Exists(path + ".old"))
				{
					System.IO.File.Delete(path + ".old");
				}
				if (System.IO.File.Exists(path + ".new"))
				{
					System.IO.File.Delete(path + ".new");
				}
			}
		}

		/// <summary>
		/// imapPath is null at the account root, and each level down adds the folder name, e.g.
		/// root\inbox\sub is backed up with imapPath inbox\sub. Each folder reads its own index,
		/// and .tmp files are backed up before .imap files.
		/// </summary>
		private void doBackupMessages(string root, string imapPath, ref int msgCount, ref int errCount, CMailAccount MailAccount, MailBackupWriter Dumper)
		{
			MailLogger.Debug(string.Format("backup folder '{0}'", root));
			Hashtable imapFlags = doLoadImapFlags(root);

			// backup messages in current folder
			string[] files = System.IO.Directory.GetFiles(root, "*.tmp");
			if (files.Length > 0)
			{
				doBackupMessages(files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, Dumper);
			}

			files = System.IO.Directory.GetFiles(root, "*.imap");
			if (files.Length > 0)
			{
				doBackupMessages(files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, Dumper);
			}

			// process subfolders if any
			string[] folders = System.IO.Directory.GetDirectories(root);
			foreach (string folder in folders)
			{
				if (imapPath == null)
				{
					doBackupMessages(folder, System.IO.Path.GetFileName(folder), ref msgCount, ref errCount, MailAccount, Dumper);
				}
				else
				{
					doBackupMessages(folder, System.IO.Path.Combine(imapPath, System.IO.Path.GetFileName(folder)), ref msgCount, ref errCount, MailAccount, Dumper);
				}
			}
		}

		private CIMAP4MailMessageFlags mailMessageFlagsFromInt(int value)
		{
			CIMAP4MailMessageFlags flags = 0;
			if ((value & 0x02) != 0)
			{
				flags |= CIMAP4MailMessageFlags.FlaggedSeen;
			}
			if ((value & 0x04) != 0)
			{
				flags |= CIMAP4MailMessageFlags.FlaggedReplied;
			}
			if ((value & 0x08) != 0)
			{
				flags |= CIMAP4MailMessageFlags.FlaggedForwarded;
			}
			if ((value & 0x10) != 0)
			{
				flags |= CIMAP4MailMessageFlags.FlaggedToDo;
			}
			if ((value & 0x20) != 0)
			{
				flags |= CIMAP4MailMessageFlags.FlaggedImportant;
			}
			if ((value & 0x40) != 0)
			{
				flags |= CIMAP4MailMessageFlags.FlaggedDeleted;
			}
			if ((value & 0x80) != 0)
			{
				flags |= CIMAP4MailMessageFlags.FlaggedSent;
			}
			return flags;
		}

		/// <summary>
		/// Exact inverse of mailMessageFlagsFromInt for the seven mapped flags, so Seen and
		/// Important give 0x22; any other flag is not written.
		/// </summary>
		private int mailMessageFlagsToInt(CIMAP4MailMessageFlags flags)
		{
			int value = 0;
			if (((int)flags & (int)CIMAP4MailMessageFlags.FlaggedSeen) != 0)
			{
				value |= 0x02;
			}
			if (((int)flags & (int)CIMAP4MailMessageFlags.FlaggedReplied) != 0)
			{
				value |= 0x04;
			}
			if (((int)flags & (int)CIMAP4MailMessageFlags.FlaggedForwarded) != 0)
			{
				value |= 0x08;
			}
			if (((int)flags & (int)CIMAP4MailMessageFlags.FlaggedToDo) != 0)
			{
				value |= 0x10;
			}
			if (((int)flags & (int)CIMAP4MailMessageFlags.FlaggedImportant) != 0)
			{
				value |= 0x20;
			}
			if (((int)flags & (int)CIMAP4MailMessageFlags.FlaggedDeleted) != 0)
			{
				value |= 0x40;
			}
			if (((int)flags & (int)CIMAP4MailMessageFlags.FlaggedSent) != 0)
			{
				value |= 0x80;
			}
			return value;
		}

		/// <summary>
		/// Files that disappeared since the listing are skipped without being counted. Each
		/// attempted file adds to msgCount, and a failure is logged and adds to errCount unless
		/// CanCotinueWork rejects it.
		/// </summary>
		private void doBackupMessages(string[] files, string imapPath, Hashtable imapFlags, ref int msgCount, ref int errCount, CMailAccount MailAccount, MailBackupWriter Dumper)
		{
			foreach (string file in files)
			{
				if (System.IO.File.Exists(file))
				{
					CheckBreak();
					msgCount++;
					try
					{
						backupMessage(file, file, imapPath, imapFlags, MailAccount, Dumper);
					}
					catch (Exception ex)
					{
						if (!CanCotinueWork(ex))
						{
							throw;
						}
						LogReadMessageFailed(
							string.Format("{0}/{1}/{2}", MailAccount.UserName, imapPath, file),
							ex.Message
						);
						MailLogger.Debug(ex.ToString());
						errCount++;
					}
				}
			}
		}

		/// <summary>
		/// The file name without extension becomes the UID. A folder name starting with "~"
		/// (special folders such as ~spam) is stored without the tilde, so on restore
		/// getMailAccountBoxFolder finds the "~" form again.
		/// </summary>
		private void backupMessage(
			string filePath, string entryPath, string imapPath, Hashtable imapFlags,
			CMailAccount MailAccount, MailBackupWriter Dumper)
		{
			// we use raw streams here to avoid accedental changes
			// in the message body
			using (FileStream msgFile = new FileStream(filePath, FileMode.Open))
			{
				string mailUID = System.IO.Path.GetFileNameWithoutExtension(filePath);
				MailMessage message = new MailMessage(mailUID);
				if (!string.IsNullOrEmpty(imapPath))
				{
					if (imapPath[0] == '~')
					{
						message.SetFolderName(imapPath.Substring(1));
					}
					else
					{
						message.SetFolderName(imapPath);
					}
				}
				message.MailMessageFlags = mailMessageFlagsFromInt(getMailMessageFlags(filePath, imapFlags));

				msgFile.Position = 0;
				ArrayList headLine = new ArrayList(256);
				byte b = 0;
				while (msgFile.Position < msgFile.Length && (b = (byte)msgFile.ReadByte()) != '\n')
				{
					headLine.Add(b);
				}
				if (b == '\n')
				{
					string sep = new string(System.Text.Encoding.ASCII.GetChars((byte[])headLine.ToArray(typeof(byte)), 0, headLine.Count - 1));
					while (sep.StartsWith("0"))
					{
						sep = sep.Substring(1, sep.Length - 1);
					}
					if (sep == string.Empty || !mailUID.EndsWith(sep))
					{
						msgFile.Position = 0;
					}
				}
				message.BodyPath = this.getMessageBodyPath(MailAccount.UserNameWithoutDomain, imapPath, entryPath);
				Dumper.SaveMailMessageBodyFromFile(message.BodyPath, filePath);
				Dumper.DumpMessage(message);
			}
		}

		/// <summary>
		/// The lookup key is the lower-cased file name without extension, cut at the first '-' when
		/// one appears after position 0. For example, ABC12-00000000.imap looks up "abc12", and an
		/// unknown key gives 0.
		/// </summary>
		private int getMailMessageFlags(string file, Hashtable imapFlags)
		{
			string fileName = System.IO.Path.GetFileNameWithoutExtension(file).ToLower();
			int i = fileName.IndexOf('-');
			if (i > 0)
			{
				fileName = fileName.Substring(0, i);
			}
			if (!imapFlags.ContainsKey(fileName))
			{
				return 0;
			}
			return (int)imapFlags[fileName];
		}

		/// <summary>
		/// Each include entry's directory is taken as the subfolder under root, and dropping its
		/// extension removes the flags suffix added when listing. For example, inbox/x.imap.34 maps
		/// to root\inbox\x.imap. The index is reread only when the subfolder changes, so
		/// consecutive entries from one folder share a load.
		/// </summary>
		private void backupMessagesByList(CMailAccount MailAccount, MailBackupWriter Dumper, string root, ref int msgCount, ref int errCount)
		{
			string boxFolder = System.IO.Path.GetFileName(root);

			string currentImapPath = string.Empty;
			Hashtable imapFlags = doLoadImapFlags(root);

			// backup messages in include list
			string msgUid;
			while ((msgUid = GetNextIncludesEntry(boxFolder)) != null)
			{
				msgCount++;

				CheckBreak();
				try
				{
					string subfolder = System.IO.Path.GetDirectoryName(msgUid);
					string filePath = System.IO.Path.Combine(root, subfolder, System.IO.Path.GetFileNameWithoutExtension(msgUid));
					FileAttributes fileAttrinutes = System.IO.File.GetAttributes(filePath);
					// Directory entries from the listing are skipped, but they are already counted
					// in msgCount.
					if ((fileAttrinutes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
					{
						continue;
					}

					if (currentImapPath != subfolder)
					{
						currentImapPath = subfolder;
						imapFlags = doLoadImapFlags(System.IO.Path.Combine(root, currentImapPath));
					}

					backupMessage(filePath, msgUid, subfolder, imapFlags, MailAccount, Dumper);
				}
				catch (System.IO.FileNotFoundException ex)
				{
					MailLogger.Debug(string.Format("Message {0}/{1} is not found, skip it.", boxFolder, msgUid));
					MailLogger.Debug(ex.ToString());
					SkipEntry(string.Format("{0}/{1}", boxFolder, msgUid));
				}
				catch (Exception ex)
				{
					if (!CanCotinueWork(ex))
					{
						throw;
					}
					LogReadMessageFailed(
						string.Format("{0}/{1}", MailAccount.UserName, msgUid),
						ex.Message
					);
					MailLogger.Debug(ex.ToString());

					SkipEntry(string.Format("{0}/{1}", boxFolder, msgUid));

					errCount++;
				}
			}
		}

		/// <summary>
		/// Reads the whole file as ASCII text; used only to compare an existing restored file with
		/// the backup body.
		/// </summary>
		private string getMessageBody(string fileName)
		{
			using (System.IO.FileStream f = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
			{
				byte[] buf = new byte[f.Length];
				f.Read(buf, 0, buf.Length);
				f.Close();
				return new string(System.Text.Encoding.ASCII.GetChars(buf));
			}
		}

		/// <summary>
		/// Static, so generated file names share one counter across instances; it only grows when a
		/// generated name is already taken.
		/// </summary>
		private static int m_messageCount = 1;
		/// <summary>
		/// Messages with a UID are written to UID.imap or UID.tmp. An existing file with an
		/// identical body is logged as a duplicate and left alone, while a differing one is
		/// overwritten. Messages without a UID get a generated free name, which then becomes their
		/// UID.
		/// </summary>
		protected override void DoRestoreMessage(CMailAccount mailAccount, MailMessage mailMessage, MailBackupReader mailBackupReader)
		{
			bool isIMap = false;
			string folderName = mailMessage.GetFolderName("/");
			if (string.IsNullOrEmpty(folderName))
			{
				folderName = "inbox";
			}
			string mailboxPath = getMailAccountBoxFolder(mailAccount, folderName, out isIMap);
			string messageFileName = null;

			if (mailMessage.HasUID)
			{
				messageFileName = System.IO.Path.Combine(mailboxPath, mailMessage.GetValidFileNameUID());
				if (isIMap)
				{
					messageFileName += ".imap";
				}
				else
				{
					messageFileName += ".tmp";
				}
				if (System.IO.File.Exists(messageFileName))
				{
					string oldMessageBody = getMessageBody(messageFileName);
					string newMessageBody = mailBackupReader.GetMailMessageBodyAsString(mailMessage);
					if (oldMessageBody == newMessageBody)
					{
						mailMessage.LogDuplicateMessage(mailAccount);
						return;
					}
				}
			}
			else if (messageFileName == null)
			{
				messageFileName = System.IO.Path.Combine(mailboxPath, getMessageFileName(isIMap));
				while (System.IO.File.Exists(messageFileName))
				{
					m_messageCount++;
					messageFileName = System.IO.Path.Combine(mailboxPath, getMessageFileName(isIMap));
				}
				mailMessage.UID = System.IO.Path.GetFileNameWithoutExtension(messageFileName);
			}

			mailBackupReader.SaveMailMessageBodyToFile(mailMessage, messageFileName);
		}

		/// <summary>
		/// Every imapindex.dat under the account root is deleted first, and a failure there is
		/// logged instead of thrown. For IMAP accounts, each non-Archive folder is then selected
		/// over IMAP before its index is rewritten with the restored flags, so that order must be
		/// kept.
		/// </summary>
		public override void RegisterRestoredMessages(CMailAccount mailAccount, StringDictionary flags)
		{
			// delete already created account IMAP index files.
			bool isIMap;
			string rootfolder = getMailAccountFolder(mailAccount, out isIMap);
			MailLogger.Debug(string.Format("Removing mail account '{0}' IMAP index files from '{1}'",
				mailAccount.DisplayName, rootfolder));
			try
			{
				ForeignMigratorCore.FileUtils.DeleteAllFileEntiresFromTree(rootfolder, @"imapindex.dat");
			}
			catch (Exception ex)
			{
				string errorMsg = string.Format("Unable to remove some of mail account '{0}' IMAP index files in '{1}'",
					mailAccount.DisplayName, rootfolder);
				MailLogger.Debug(errorMsg, ex.ToString());
				MailLogger.Info(errorMsg, ex.Message);
			}

			// restore IMAP flags on messages
			if (isIMap)
			{
				TCPmailsrvprovider.IMAP4MailSrvProvider imap = (TCPmailsrvprovider.IMAP4MailSrvProvider)MailSrvProvider.CreateIMAPProvider();
				if (imap != null)
				{
					imap.MaxLoginAttempts = 120; // use this when big sweep timeout occurs
					List<string> folders = imap.GetFolders(mailAccount);
					foreach (string folder in folders)
					{
						// The placeholder is replaced with '/', and getMailAccountBoxFolder also
						// accepts '/' as a separator; a top-level "Archive" folder and everything
						// under it are skipped.
						string xfolder = folder.Replace(@"<?FolderDelimiter?>", "/");
						// skip archive folder
						if (xfolder.StartsWith(@"Archive/", StringComparison.OrdinalIgnoreCase) ||
							(string.Compare(xfolder, @"Archive", StringComparison.OrdinalIgnoreCase) == 0))
						{
							MailLogger.Debug(
								string.Format("Ignoring archive folder '{0}'...", xfolder)
							);
						}
						else
						{
							MailLogger.Debug(
								string.Format("Processing folder '{0}'...", xfolder)
							);
							imap.SelectFolder(mailAccount, xfolder);
							rootfolder = getMailAccountBoxFolder(mailAccount, xfolder, out isIMap);
							doSaveImapFlags(rootfolder, flags);
						}
					}
				}
			}
		}

		/// <summary>
		/// Left-pads with zeros up to len and leaves longer strings unchanged, e.g. ("1A", 5) gives
		/// "0001A".
		/// </summary>
		private string getString(string s, int len)
		{
			for (; s.Length < len; s = "0" + s) ;
			return s;
		}

		/// <summary>
		/// Names start with today's date as yyyyMMdd. IMAP names add the counter as five hex digits
		/// and "-00000000.imap", so counter 26 gives date + "0001A-00000000.imap". Other names add
		/// eight decimal digits and ".tmp", e.g. date + "00000026.tmp".
		/// </summary>
		private string getMessageFileName(bool isImap)
		{
			string messageFileName = System.DateTime.Today.ToString("yyyyMMdd");
			if (isImap)
			{
				messageFileName += getString(m_messageCount.ToString("X"), 5) + "-00000000.imap";
			}
			else
			{
				messageFileName += getString(m_messageCount.ToString(), 8) + ".tmp";
			}
			return messageFileName;
		}

		/// <summary>
		/// COM objects are created per call and never stored in fields, so nothing is held open
		/// here.
		/// </summary>
		public override void CloseObjects()
		{
		}
	}
}
