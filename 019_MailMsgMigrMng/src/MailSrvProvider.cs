/*
 * Keeps a process-wide registry of mail server providers and gives each provider shared backup,
 * restore, listing and parameter handling. LoadMailProviders scans a directory for assemblies
 * named like *mailsrvprovider.dll, creates one instance per concrete MailSrvProvider subclass
 * type, and keeps the registry ordered by descending Priotity. It then applies provider settings
 * from the XML in MailMigratorConfig.ProviderParameters to the providers matched by idString. The
 * public instance operations check a capability flag, log, call the Do* members and decide per
 * exception type whether a failure propagates. BackupMessages holds an includes reader and skipped
 * writer in fields so GetNextIncludesEntry and SkipEntry can walk a selection list, and parameter
 * changes made between BeginUpdate and EndUpdate trigger doSettingsChanged once.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using ForeignMigratorCore;

namespace MailMsgMigrMng
{
	public abstract partial class MailSrvProvider
	{
        // Mail provider names
        public const string MAIL_PROVIDER_POP3 = "POP3";
        /// <summary>
        /// Provider id strings; GetProvider compares them with IdString ignoring case, and
        /// CreateIMAPProvider looks up the IMAP4 one.
        /// </summary>
        public const string MAIL_PROVIDER_IMAP4 = "IMAP4";
        public const string MAIL_PROVIDER_MAILENABLE = "MailEnable";
        public const string MAIL_PROVIDER_SMTP = "SMTP";
        public const string MAIL_PROVIDER_SMARTER_MAIL = "SmarterMail";
        public const string MAIL_PROVIDER_SMARTER_MAIL_REMOTE = "SmarterMail Remote";
        public const string MAIL_PROVIDER_MERAK = "MerakMailServer";
        // Possible provieder priorities
		public const int LOW_PRIORITY      = 1;
        /// <summary>
        /// Priorities derive from LOW_PRIORITY: NORMAL is 1 * 15 = 15 and HIGH is 15 * 2 = 30,
        /// while VERYHIGH is a fixed 50; loadProvider places providers with a higher Priotity
        /// earlier in the registry.
        /// </summary>
        public const int NORMAL_PRIORITY   = (LOW_PRIORITY * 15);
		public const int HIGH_PRIORITY     = (NORMAL_PRIORITY * 2);
        public const int VERYHIGH_PRIORITY = 50;

		// providers internal declaration
        public const string PROVIDER_PORT = "Port";
        /// <summary>
        /// PROVIDER_PORT and P_ServerPort are the same string "Port".
        /// </summary>
        public const string PROVIDER_LOGIN = "SysLogin";
        public const string PROVIDER_PASSWORD = "SysPassword";
        public const string PROVIDER_SERVICENAME = "Service";

        // helper enum - indicates mail item type
        public enum MailItemType
        {
            /// <summary>
            /// The alias members below carry the same values as File and Folder, so a value given
            /// under any alias compares equal to its base member; AddMessageToListing only
            /// separates Folder from everything else.
            /// </summary>
            File,
            Folder,
            // the providers' names of the two
            Message = File, MailItemMail = File, MAIL_ITEM_TYPE_FILE = File,
            MailItemFolder = Folder, MAIL_ITEM_TYPE_DIR = Folder
        }

		/// <summary>
		/// Static registry shared by every provider instance, sorted by descending Priotity. It
		/// stays null until loadProvider registers the first provider and is set back to null by
		/// LoadMailProviders with reload; ProvidersCount reports 0 while it is null.
		/// </summary>
		protected static ArrayList m_providers;
		// parameters
		public const string P_ServerName = "Address";
		/// <summary>
		/// Parameter keys that CreateIMAPProvider writes into a new IMAP4 instance through
		/// LoadParameters.
		/// </summary>
		public const string P_ServerPort = "Port";
		public const string P_Timeout = "Timeout";
        public const string P_LoginPassword = "LoginPassword";
        public const string P_LoginName = "LoginName";

		/// <summary>
		/// Capability bits set once by the constructor and tested by CanBackupMessages,
		/// CanRestoreMessages and CanCheckAccount.
		/// </summary>
		private MailSrvProviderFlags m_flags;
		/// <summary>
		/// Per-instance parameter table keyed by name with string values. LoadParameters(XmlReader)
		/// only updates names already present here, so a parameter must be added with
		/// SetParameterValue or LoadParameters(string[], string[]) before XML settings can change
		/// it.
		/// </summary>
		private Hashtable m_parameters;

        /// <summary>
        /// Includes-list line read ahead by GetNextIncludesEntry that belongs to a different
        /// mailbox folder; it is kept here and offered again on the next call instead of being
        /// lost. Null when no such line is pending.
        /// </summary>
        private string m_lastUnusedEntry;

		/// <summary>
		/// Names recognised in provider settings XML: each Provider element's idString attribute
		/// selects the registered provider whose parameters it sets.
		/// </summary>
		public const string Node_MailSrvProvider = "Provider";
		public const string NodeAttr_Provider = "idString";


		static MailSrvProvider()
		{

        }

        /// <summary>
        /// Registry entries are created with Activator.CreateInstance(type), so a loadable subclass
        /// needs a public parameterless constructor that chains to this one with its flags.
        /// </summary>
        public MailSrvProvider(MailSrvProviderFlags MailSrvProviderFlags)
        {
            m_flags = MailSrvProviderFlags;
            m_parameters = new Hashtable();
        }

		public abstract string IdString { get; }
		public abstract bool Installed { get; }
		public abstract string Version { get; }
		public abstract string DisplayName { get; }
		public abstract int Priotity { get; }
		public abstract void CloseObjects();
		public MailSrvProviderFlags MailSrvProviderFlags { get { return m_flags; } }
		/// <summary>
		/// Each Can* property tests one bit of the flags; RestoreMessage, BackupMessages and
		/// CheckAccount call CapabilityNotSupported, which throws, when their bit is clear.
		/// </summary>
		public bool CanBackupMessages { get { return (m_flags & MailSrvProviderFlags.BackupMessages) != 0; } }
		public bool CanRestoreMessages { get { return (m_flags & MailSrvProviderFlags.RestoreMessages) != 0; } }
		public bool CanCheckAccount { get { return (m_flags & MailSrvProviderFlags.CheckAccount) != 0; } }

		/// <summary>
		/// Defaults to Installed; GetProvider with available set returns null for a provider where
		/// this is false.
		/// </summary>
		public virtual bool Available { 
			get { return Installed; } 
		}

        /// <summary>
        /// Cooperative cancellation: when a file named task_stopped exists in the session
        /// directory, logs the break and throws MailSrvProviderUserBreakException; with no session
        /// directory configured it does nothing. ListMessages polls it before each account, and
        /// CanCotinueWork treats the exception as final, so BackupMessages rethrows it.
        /// </summary>
        public static void CheckBreak()
        {
            if (!string.IsNullOrEmpty(MigratorConfig.SessionDirectory) &&
                File.Exists(Path.Combine(MigratorConfig.SessionDirectory, "task_stopped")))
            {
                MailLogger.Admin(Translator.GetString("ERR_USER_BREAK"));
                throw new MailSrvProviderUserBreakException(Translator.GetString("ERR_USER_BREAK"));
            }
        }

        #region Providers handling

        public static int ProvidersCount
        {
            get
            {
                if (m_providers == null)
                    return 0;
                return (m_providers.Count);
            }
        }

		/// <summary>
		/// Throws IndexOutOfRangeException when nothing has been registered; an index outside the
		/// registry makes the ArrayList indexer throw. With available set, a registered but
		/// unavailable provider comes back as null rather than being skipped.
		/// </summary>
		public static MailSrvProvider GetProvider(int Index, bool available)
		{
			if (m_providers == null)
				throw new IndexOutOfRangeException();
			MailSrvProvider Result = (MailSrvProvider)m_providers[Index];
			if (available && !Result.Available)  
				Result = null;
			return Result;
		}

		/// <summary>
		/// Walks the registry in priority order and stops at the first provider whose IdString
		/// matches ignoring case; if that one is unavailable and available is set, the result is
		/// null even when a later provider has the same id. A null or empty id returns null.
		/// </summary>
		public static MailSrvProvider GetProvider(string idString, bool available)
		{
			if (String.IsNullOrEmpty(idString))
				return null;
			for (int i=0; i<ProvidersCount; i++)
			{
				MailSrvProvider provider = GetProvider(i, false);
                if (String.Compare(provider.IdString, idString, StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (available && !provider.Available)
						provider = null;
					return provider;
				}
			}
			return null;
		}

        #endregion

        #region Loading Providers

        /// <summary>
        /// Matches on the exact runtime type, so a subclass and its base count as different
        /// providers; this keeps repeated LoadMailProviders calls without reload from registering a
        /// type twice.
        /// </summary>
        private static bool isProviderLoaded(Type t)
        {
            if (m_providers != null)
            {
                foreach (object provider in m_providers)
                {
                    if (provider.GetType() == t)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates one instance of type and inserts it so the registry stays ordered by descending
        /// Priotity. Any failure, such as a type without a usable parameterless constructor, is
        /// logged and the type is left out.
        /// </summary>
        private static void loadProvider(Type type)
        {
            if (isProviderLoaded(type))
                return;
            MailLogger.Debug("Found MailProvider type", type.FullName);
            try
            {
                MailSrvProvider provider = (MailSrvProvider)Activator.CreateInstance(type);
                if (m_providers == null)
                    m_providers = new ArrayList();
                int Index;
                for (Index = 0; Index < ProvidersCount; Index++)
                {
                    // Stops at the first entry with a strictly lower priority, so equal priorities
                    // keep load order. Example: existing priorities 30, 15, 1 and a new 15 give
                    // Index 2 and the order 30, 15, new 15, 1.
                    if (provider.Priotity > GetProvider(Index, false).Priotity)
                        break;
                }
                m_providers.Insert(Index, provider);
                MailLogger.Debug(String.Format("RegisterProvider {0}. Capability: {1}",
                    provider.IdString, provider.MailSrvProviderFlags.ToString()));
            }
            catch (Exception e)
            {
                MailLogger.HandleException(e, false, true);
            }
        }

        /// <summary>
        /// Returns at once when DoNotLoadProviders is set. A null or empty directory falls back to
        /// the migrator config directory, and reload drops every registered provider first. A
        /// failing assembly is logged and the scan moves on to the next file; errors such as an
        /// unreadable directory are logged and swallowed.
        /// </summary>
        public static void LoadMailProviders(string MailProviderDir, bool reload)
        {
            if (MailMigratorConfig.DoNotLoadProviders)
                return;
            try
            {
                if ((MailProviderDir == null) || (MailProviderDir == string.Empty))
                    MailProviderDir = MailMigratorConfig.MailMigratorConfigDirectory;
                if (reload)
                    m_providers = null;
                // Load Assemblies from directory
                string[] assemblyFiles = Directory.GetFiles(MailProviderDir, "*mailsrvprovider.dll");
                foreach (string assemblyFile in assemblyFiles)
                {
                    try
                    {
                        MailLogger.Debug("Load assembly " + assemblyFile);
                        Assembly assembly = ForeignMigratorCore.AssemblyLoader.LoadAssembly(assemblyFile);
                        // Find all MailSrvProvider children and create it instance
                        foreach (Type type in assembly.GetTypes())
                        {
                            // Abstract classes are skipped because they cannot be instantiated;
                            // any concrete type with MailSrvProvider anywhere in its base chain is
                            // registered.
                            if (!type.IsAbstract && type.IsSubclassOf(typeof(MailSrvProvider)))
                                loadProvider(type);
                        }
                    }
                    catch (Exception e)
                    {
                        MailLogger.Error("MailProvider::LoadMailProviders failed!", e.Message);
                    }
                }
                // Runs after the scan so configured settings can reach the providers just
                // registered; a Provider element whose id matches no provider is logged and
                // ignored.
                LoadDefaultSettings();
            }
            catch (Exception e)
            {
                MailLogger.Error("MailProvider::LoadMailProviders failed!", e.Message);
            }
        }

        #endregion

        #region Support LocaleMailProvider.xml

        /// <summary>
        /// True only while the reader is positioned on an element named Provider; a null reader
        /// throws ArgumentNullException.
        /// </summary>
        public static bool IsMailSrvProviderNode(XmlReader XmlReader)
        {
            if (XmlReader == null)
                throw new ArgumentNullException("XmlReader");
            return (XmlReader.NodeType == XmlNodeType.Element) && (XmlReader.Name == Node_MailSrvProvider);
        }

        /// <summary>
        /// Throws for a missing idString or an id with no registered provider, without checking
        /// availability; otherwise hands the reader, still on the element, to that provider's
        /// LoadParameters, which reads its attributes.
        /// </summary>
        private static void ReadMailSrvProviderParameters(XmlReader XmlReader)
        {
            if (!IsMailSrvProviderNode(XmlReader))
                return;
            string id = XmlReader.GetAttribute(NodeAttr_Provider);
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Provider idString attribute is not given");
            }
            else
            {
                MailSrvProvider provider = MailSrvProvider.GetProvider(id, false);
                if (provider == null)
                    throw new ArgumentException(string.Format("Unknown Provider '{0}'!", id));
                provider.LoadParameters(XmlReader);
            }
        }

        public static MailSrvProvider CreateIMAPProvider()
        {
            MailSrvProvider provider = null;
            MailSrvProvider sourceProvider = MailSrvProvider.GetProvider(MailSrvProvider.MAIL_PROVIDER_IMAP4, false);
            if (sourceProvider != null)
            {
                provider = (MailSrvProvider)Activator.CreateInstance(sourceProvider.GetType());
                // create provider parameters array and fill it by default parameters of existed provider
                provider.LoadParameters(
                    new string[] { P_ServerName, P_ServerPort, P_Timeout },
                    new string[] { "127.0.0.1", "143", (int.Parse(sourceProvider.GetType().InvokeMember("TimeOut", BindingFlags.GetProperty, null, sourceProvider, null).ToString()) / 1000).ToString() });
            }
            return provider;
        }

        /// <summary>
        /// The string goes to the XmlTextReader constructor that takes a URL, so it is read as the
        /// location of an XML document rather than as XML text; any failure is logged and
        /// swallowed.
        /// </summary>
        public static void LoadDefaultSettings(string XmlCommand)
        {
            try
            {
                LoadDefaultSettings(new XmlTextReader(XmlCommand) { DtdProcessing = DtdProcessing.Prohibit });
            }
            catch (Exception e)
            {
                MailLogger.HandleException(e, false, true);
            }
        }

        /// <summary>
        /// Scans the whole document and applies every Provider element it meets, at any depth. A
        /// bad element is logged and the scan goes on; a read error ends the scan and is logged. A
        /// null reader is ignored.
        /// </summary>
        public static void LoadDefaultSettings(XmlReader XmlReader)
        {
            if (XmlReader == null)
                return;
            try
            {
                while (XmlReader.Read())
                {
                    if (IsMailSrvProviderNode(XmlReader))
                    {
                        try
                        {
                            ReadMailSrvProviderParameters(XmlReader);
                        }
                        catch (Exception e)
                        {
                            MailLogger.HandleException(e, false, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MailLogger.HandleException(e, false, true);
            }
        }

        /// <summary>
        /// Parses the XML text held in MailMigratorConfig.ProviderParameters; nothing happens when
        /// it is null or empty, and errors are logged rather than thrown.
        /// </summary>
        public static void LoadDefaultSettings()
        {
            try
            {
                if ((MailMigratorConfig.ProviderParameters != null) && (MailMigratorConfig.ProviderParameters != string.Empty))
                {
                    using (StringReader stringReader = new StringReader(MailMigratorConfig.ProviderParameters))
                    {
                        // With DTD processing prohibited, a document that declares a DTD fails to
                        // read and ends in the logged exception.
                        XmlReader XmlReader = new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit };
                        LoadDefaultSettings(XmlReader);
                    }
                }
            }
            catch (Exception e)
            {
                MailLogger.HandleException(e, false, true);
            }
        }

        #endregion


        /// <summary>
        /// Always throws, so a failed capability check in a public operation never reaches the Do*
        /// call after it.
        /// </summary>
        protected void CapabilityNotSupported(string Capability)
		{
			throw new MailSrvProviderException(String.Format("Capability {0} does not supported by {1} provider",Capability, IdString));
		}

        #region Restore Mail Message

        /// <summary>
        /// Unlike BackupMessages, every failure from DoRestoreMessage is logged with account,
        /// folder and UID and then rethrown. The capability check sits outside the try, so its
        /// exception is not logged here.
        /// </summary>
        public void RestoreMessage(CMailAccount MailAccount, MailMessage MailMessage, MailBackupReader dumpReader)
        {
            if (!CanRestoreMessages)
                CapabilityNotSupported("Restore Mail Messages");
            try
            {
                MailLogger.Debug(string.Format("MailProvider::RestoreMessage for account {0} on provider {1}. Message.UID: {2}",
                    MailAccount.DisplayName, DisplayName, MailMessage.UID));
                DoRestoreMessage(MailAccount, MailMessage, dumpReader);
            }
            catch (Exception e)
            {
                MailLogger.HandleException(e, false, true);
                MailLogger.Warning(string.Format("Unable to restore the message {0}/{1}/{2}: {3}", MailAccount.UserName, MailMessage.FolderName, MailMessage.UID, e.Message));
                throw;
            }
        }

        #endregion

        #region Backup Mail Messages

        /// <summary>
        /// Assigned at the start of each BackupMessages call: a non-null m_includes switches
        /// providers to selective backup, and m_skipped, when given, collects entries passed to
        /// SkipEntry.
        /// </summary>
        private StreamReader m_includes = null;
        private StreamWriter m_skipped = null;

        /// <summary>
        /// A null includesFile means a full backup and a null skipped disables SkipEntry. Errors
        /// for which CanCotinueWork is false (connect, timeout, user break, fatal) propagate; any
        /// other is logged as a warning and the method returns normally without the finished log
        /// line, so the caller can go on to the next account.
        /// </summary>
        public void BackupMessages(CMailAccount MailAccount, MailBackupWriter Dumper, StreamReader includesFile, StreamWriter skipped)
        {
            if (!CanBackupMessages)
                CapabilityNotSupported("Backup Mail Messages");
            if (MailAccount == null)
                throw new ArgumentNullException("MailAccount");
            if (Dumper == null)
                throw new ArgumentNullException("Dumper");
            m_includes = includesFile;
            m_skipped = skipped;
            try
            {
                MailLogger.Debug(string.Format("MailProvider::BackupMessages {0} on provider {1}", MailAccount.DisplayName, DisplayName));
                LogAccountDumpStarted(MailAccount);
                DoBackupMessages(MailAccount, Dumper);
                LogAccountDumpFinished(MailAccount);
            }
            catch (Exception e)
            {
                if (!CanCotinueWork(e))
                    throw;
                MailLogger.Warning(Translator.Format("ERR_LOADING_MESSAGES", MailAccount.UserName, e.Message));
                MailLogger.Debug(e.ToString());
            }
        }

        #endregion

        #region List mail messages

        /// <summary>
        /// Listing writer and running row counter, set up only inside ListMessages;
        /// AddMessageToListing uses both and fails on the null writer outside it.
        /// </summary>
        private StreamWriter m_listing = null;
        private ulong m_listingOrderNumber = 0;

        /// <summary>
        /// Writes a UTF-8 listing without byte order mark, overwriting outFile. For each account it
        /// checks for a user break, skips accounts whose mailbox does not exist, writes the mailbox
        /// root as a folder row, then lets ListAccountMessages add that account's items. The
        /// finally block closes the writer even when a break or an error ends the loop.
        /// </summary>
        public void ListMessages(CAccountMng accountMng, string outFile)
        {
            try
            {
                m_listing = new StreamWriter(outFile, false, new UTF8Encoding(false));
                m_listingOrderNumber = 0;

                for (int index = 0; index < accountMng.Count; index++)
                {
                    CMailAccount account = accountMng[index];
                    CheckBreak();

                    string rootFolderName;
                    long size = 0;
                    DateTime modificationTime = new DateTime(0);
                    // GetMailboxAttributes supplies the root folder name, size and modification
                    // time for the folder row; false means the account has nothing to list.
                    bool mailboxExists = GetMailboxAttributes(account, out rootFolderName, out size, out modificationTime);
                    if (!mailboxExists)
                        continue;
                    AddMessageToListing(rootFolderName, MailItemType.Folder, size, modificationTime);

                    ListAccountMessages(account);
                }
            }
            finally
            {
                if (m_listing != null)
                    m_listing.Close();
                m_listing = null;
            }
        }

        /// <summary>
        /// Writes one tab-separated row: path, d for folders or f otherwise, size (always 0 for
        /// folders), whole seconds since the Unix epoch, and a row number starting at 1. Example:
        /// folder "acc" whose time lies 90.7 seconds past the epoch, written as the first row,
        /// gives acc, d, 0, 90 and 1 separated by tabs.
        /// </summary>
        protected void AddMessageToListing(string relativePath, MailItemType type, long size, DateTime modificationTime)
        {
            char packagedType = (type == MailItemType.Folder) ? 'd' : 'f';
            // The time is used as given with no UTC conversion, and the cast to ulong drops
            // fractional seconds.
            ulong packagedModificationTime = (ulong)modificationTime.Subtract(new DateTime(1970, 01, 01)).TotalSeconds;
            m_listing.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", relativePath, packagedType,
                (type == MailItemType.Folder) ? 0 : size, packagedModificationTime, ++m_listingOrderNumber);
        }

        #endregion


        /// <summary>
        /// True when the latest BackupMessages call received an includes reader.
        /// </summary>
        protected bool IsSelectiveMessageBackup()
        {
            return (m_includes != null);
        }

        /// <summary>
        /// Maps an includes line to a path relative to mailboxFolder: "" for a blank line or the
        /// folder itself, the line unchanged when mailboxFolder is empty, the rest after "folder/"
        /// for entries inside it, and null for lines of another folder. Example with folder "acc":
        /// "acc/INBOX/1.eml" gives "INBOX/1.eml", "acc" gives "", "accX/1" and "other/1" give null.
        /// </summary>
        private string GetEntryBelongMailFolder(string mailboxFolder, string entryLine)
        {
            if (string.IsNullOrEmpty(entryLine))
                return "";
            if (string.IsNullOrEmpty(mailboxFolder))
                return entryLine;
            if (entryLine == mailboxFolder)
                return "";
            // Requiring the slash keeps a folder whose name merely starts with mailboxFolder, such
            // as accX for acc, from matching.
            if (entryLine.StartsWith(mailboxFolder + "/"))
                return entryLine.Substring(mailboxFolder.Length + 1);
            return null;
        }

        /// <summary>
        /// Returns the next non-empty includes entry for mailboxFolder, or null when the list is
        /// exhausted, no includes reader is set, or the next line belongs to another folder. The
        /// list is read forward only, so it has to be grouped by folder in the order folders are
        /// requested. Example: lines a/1, a/2, b/1: calls for a give 1, 2, then null with b/1 held
        /// back; the next call for b gives 1.
        /// </summary>
        protected string GetNextIncludesEntry(string mailboxFolder)
        {
            if (m_includes == null)
                return null;
            string includesEntry = null;
            // Runs while there is unread input or a held-back line; blank lines and the folder's
            // own line yield "" and keep the loop going.
            while (!m_includes.EndOfStream || (m_lastUnusedEntry != null))
            {
                if (m_lastUnusedEntry == null)
                {
                    string nextEntryLine = m_includes.ReadLine();
                    includesEntry = GetEntryBelongMailFolder(mailboxFolder, nextEntryLine);
                    if (includesEntry == null)
                    {
                        m_lastUnusedEntry = nextEntryLine;
                    }
                }
                else
                {
                    // A held-back line is consumed only when it belongs to this folder; otherwise
                    // it stays pending and the call returns null without reading further.
                    includesEntry = GetEntryBelongMailFolder(mailboxFolder, m_lastUnusedEntry);
                    if (includesEntry != null)
                        m_lastUnusedEntry = null;
                }

                // Stop on a real entry or on a foreign line; only an empty result keeps reading.
                if ((includesEntry == null) || (includesEntry.Length > 0))
                    break;
            }

            // Turns a final "" (input ran out after a blank or folder line) into null.
            return string.IsNullOrEmpty(includesEntry) ? null : includesEntry;
        }

        /// <summary>
        /// Records an entry in the skipped list given to BackupMessages; does nothing when none was
        /// given.
        /// </summary>
        protected void SkipEntry(string entry)
        {
            if (m_skipped != null)
                m_skipped.WriteLine(entry);
        }

        /// <summary>
        /// Decides whether BackupMessages may swallow an error. Connect, timeout, user-break and
        /// fatal provider exceptions stop the work; every other exception,
        /// MailSrvProviderAccounException and MailSrvProviderServerException included, lets it
        /// continue. Overrides can change the split.
        /// </summary>
        public virtual bool CanCotinueWork(Exception e)
        {
            if (
                e is MailSrvProviderConnectException ||
                e is MailSrvProviderTimeOutException ||
                e is MailSrvProviderUserBreakException ||
                e is MailSrvProviderFatalException
                )
                return false;
            return true;
        }

        /// <summary>
        /// Returns false instead of throwing for any failure in DoCheckAccount, logging it only at
        /// debug level; the capability and null-account checks sit outside the try and still throw.
        /// </summary>
        public bool CheckAccount(CMailAccount MailAccount)
        {
            if (!CanCheckAccount)
                CapabilityNotSupported("Check mail account");
            if (MailAccount == null)
                throw new ArgumentNullException("MailAccount");
            try
            {
                MailLogger.Debug(string.Format("MailProvider::CheckAccount {0} on Provider {1}", MailAccount.DisplayName, DisplayName));
                return DoCheckAccount(MailAccount);
            }
            catch (Exception e)
            {
                MailLogger.Debug("MailProvider::CheckAccount", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The base returns null; logConnectionParameters iterates its argument, so it needs a
        /// non-null table rather than this default.
        /// </summary>
        public virtual Hashtable GetConnectionParameters()
        {
            return null;
        }

        public virtual void RegisterRestoredMessages(CMailAccount mailAccount, System.Collections.Specialized.StringDictionary flags)
        {
        }

        /// <summary>
        /// Any name whose text contains "Password" in any case counts as secret, e.g. LoginPassword
        /// and SysPassword; used to mask values in logs.
        /// </summary>
        private static bool isSecretParameter(object name)
        {
            return name != null && name.ToString().IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected void logConnectionParameters(Hashtable connectionParameters)
        {
            var msg = new StringBuilder();
            msg.Append("GetConnectionParameters at ");
            msg.Append(DisplayName);
            msg.Append(" :");

            foreach (DictionaryEntry item in connectionParameters)
            {
                msg.Append("[");
                msg.Append(item.Key.ToString());
                msg.Append("=`");
                if (item.Value != null)
                {
                    msg.Append(isSecretParameter(item.Key) ? "***" : item.Value.ToString());
                }
                else
                {
                    msg.Append("<null>");
                }
                msg.Append("`]");
            }

            MailLogger.Debug("ConnectionParameters", msg.ToString());
        }

        /// <summary>
        /// Joins the account folder, the IMAP path with backslashes turned into slashes, and the
        /// file name of filePath: ("acc", "INBOX\Sub", "dump/1.eml") gives "acc/INBOX/Sub/1.eml".
        /// </summary>
        protected string getMessageBodyPath(string accountFolderName, string imapPath, string filePath)
        {
            return string.Format("{0}/{1}/{2}", accountFolderName, imapPath.Replace('\\', '/'), Path.GetFileName(filePath));
        }

        #region MinorParameters

        public int ParameterCount { get { return m_parameters.Count; } }
        /// <summary>
        /// Finds the Index-th key by walking the Hashtable, so order is the table's enumeration
        /// order, stable only while keys are not added or removed, and each call is linear. An
        /// Index of zero or below returns the first key; an Index at or past the count throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string ParameterName(int Index) {
            foreach (object Key in m_parameters.Keys)
            {
                if (Index <= 0)
                    return (string)Key;
                Index--;
            }
            throw new IndexOutOfRangeException();
        }
        public string ParameterValue(int Index) { return (string)m_parameters[ParameterName(Index)]; }
        /// <summary>
        /// Null both for a missing name and for a name stored with a null value.
        /// </summary>
        protected string GetParameterValue(string ParameterName) { 
            if (m_parameters.ContainsKey(ParameterName))
                return (string)m_parameters[ParameterName];
            return null;
        }
        /// <summary>
        /// Adds the name if absent, otherwise replaces its value, then calls changed() only when
        /// the value differs: setting "Port" from "143" to "143" does nothing further, while a new
        /// name with a non-null value counts as a change. The debug line masks secret names.
        /// </summary>
        protected void SetParameterValue(string ParameterName, string ParameterValue)
        {
            object oldValue = null;
            if (m_parameters.ContainsKey(ParameterName))
            {
                oldValue = m_parameters[ParameterName];
                m_parameters[ParameterName] = ParameterValue;
            }
            else
            {
                m_parameters.Add(ParameterName, ParameterValue);
            }

            if (ParameterValue == null && oldValue == null)
            {
                return;
            }
            if (ParameterValue != null && ParameterValue.Equals(oldValue))
            {
                return;
            }
            MailLogger.Debug(string.Format("Set Parameter {0} = {1} for {2}", ParameterName, isSecretParameter(ParameterName) ? "***" : ParameterValue, this.GetType().Name));
            changed();
        }
        /// <summary>
        /// Only parameters the provider already holds are looked up as attributes on the current
        /// element; other attributes are ignored and absent ones leave values untouched. The
        /// BeginUpdate/EndUpdate bracket turns all changes into at most one doSettingsChanged call.
        /// </summary>
        public void LoadParameters(XmlReader XmlReader)
        {
            BeginUpdate();
            try
            {
                for (int i = 0; i < ParameterCount; i++)
                {
                    if (XmlReader.MoveToAttribute(ParameterName(i)))
                        SetParameterValue(ParameterName(i), XmlReader.Value);
                }
            }
            finally
            {
                EndUpdate();
            }
        }
        /// <summary>
        /// Does nothing unless both arrays are non-null and of equal length; names not yet in the
        /// table are added.
        /// </summary>
        public void LoadParameters(string[] ParameterNames, string[] ParameterValues)
        {
            if ((ParameterNames != null) && (ParameterValues != null) && (ParameterNames.Length == ParameterValues.Length))
            {
                BeginUpdate();
                try
                {
                    for (int i = 0; i < ParameterNames.Length; i++)
                        SetParameterValue(ParameterNames[i], ParameterValues[i]);
                }
                finally
                {
                    EndUpdate();
                }
            }
        }
        /// <summary>
        /// Nesting depth of BeginUpdate calls, and a flag for changes recorded while the depth was
        /// above zero.
        /// </summary>
        private int m_lockCount = 0;
        bool m_wasChanged = false;
        /// <summary>
        /// Each call needs a matching EndUpdate; nested pairs defer notification until the
        /// outermost EndUpdate. Example: BeginUpdate, three changed values, EndUpdate gives one
        /// doSettingsChanged call instead of three.
        /// </summary>
        public void BeginUpdate()
        {
            m_lockCount++;
        }
        /// <summary>
        /// Checks for pending changes after every decrement; once the depth is zero or below, a
        /// recorded change fires doSettingsChanged.
        /// </summary>
        public void EndUpdate()
        {
            m_lockCount--;
            updateSettings();
        }
        protected void changed()
        {
            m_wasChanged = true;
            updateSettings();
        }
        /// <summary>
        /// The flag is cleared only after the hook returns, so an exception from doSettingsChanged
        /// leaves it set and a later update notifies again.
        /// </summary>
        private void updateSettings()
        {
            if ((m_lockCount <= 0) && m_wasChanged)
            {
                doSettingsChanged();
                m_wasChanged = false;
            }
        }
        /// <summary>
        /// Hook for subclasses to react to parameter changes; the base does nothing.
        /// </summary>
        protected virtual void doSettingsChanged()
        {
        }
        #endregion

        #region Diagnostic logs
        /// <summary>
        /// Log helpers that format Translator resource keys: account backup start and end go to the
        /// admin log, connection steps to info, read failures to warnings.
        /// </summary>
        protected void LogAccountDumpStarted(CMailAccount MailAccount)
        {
            MailLogger.Admin(Translator.Format("MAIL_ACCOUNT_BACKUP_STARTED", MailAccount.DisplayName, DisplayName));
        }

        protected void LogAccountDumpFinished(CMailAccount MailAccount)
        {
            MailLogger.Admin(Translator.Format("MAIL_ACCOUNT_BACKUP_FINISHED", MailAccount.DisplayName, DisplayName));
        }

        protected void LogConnectStarted()
        {
            MailLogger.Info(Translator.Format("CONNECT_TO_SERVER_STARTED", DisplayName));
        }

        protected void LogConnectFinished()
        {
            MailLogger.Info(Translator.Format("CONNECT_TO_SERVER_FINISHED", DisplayName));
        }

        protected void LogDisconnect()
        {
            MailLogger.Info(Translator.Format("DISCONNECT_FROM_SERVER", DisplayName));
        }

        /// <summary>
        /// Arguments follow the order count, account display name, provider display name, as the
        /// MESSAGES_COUNT text receives them.
        /// </summary>
        protected void LogMessageCount(int MessageCount, CMailAccount MailAccount)
        {
            MailLogger.Info(Translator.Format("MESSAGES_COUNT", MessageCount, MailAccount.DisplayName, DisplayName));
        }

        protected void LogReadMessageFailed(object messageId, string error)
        {
            MailLogger.Warning(Translator.Format("ERR_READ_MESSAGE_FAILED", messageId, error));
        }

        protected void LogReadAttachmentFailed(object messageId, string error)
        {
            MailLogger.Warning(Translator.Format("ERR_READ_ATTACHMENT_FAILED", messageId, error));
        }

        #endregion
    }

    #region Exception types

    /// <summary>
    /// Base for provider errors; CapabilityNotSupported throws it directly. The protected
    /// constructor here and in each subclass supports serialization.
    /// </summary>
    [Serializable]
	public class MailSrvProviderException : Exception
	{
		public MailSrvProviderException(string Message) : base(Message) { }
        public MailSrvProviderException(string message, Exception innerException) : base(message, innerException) { }
        protected MailSrvProviderException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

	/// <summary>
	/// Connection failure; CanCotinueWork treats it as ending the backup, like timeouts, user
	/// breaks and fatal errors.
	/// </summary>
	[Serializable]
	public class MailSrvProviderConnectException : MailSrvProviderException
	{
		public MailSrvProviderConnectException(string Message) : base(Message) { }
        public MailSrvProviderConnectException(string message, Exception innerException) : base(message, innerException) { }
        protected MailSrvProviderConnectException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

	[Serializable]
	public class MailSrvProviderTimeOutException : MailSrvProviderException
	{
		public MailSrvProviderTimeOutException(string Message) : base(Message) { }
		public MailSrvProviderTimeOutException(string message, Exception innerException) : base(message, innerException) { }
		protected MailSrvProviderTimeOutException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// Account-level error; not in CanCotinueWork's stop list, so backup continues after it.
	/// </summary>
	[Serializable]
	public class MailSrvProviderAccounException : MailSrvProviderException
	{
		public MailSrvProviderAccounException(string Message) : base(Message) { }
        public MailSrvProviderAccounException(string message, Exception innerException) : base(message, innerException) { }
        protected MailSrvProviderAccounException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

	/// <summary>
	/// Server-side error; not in CanCotinueWork's stop list, so backup continues after it.
	/// </summary>
	[Serializable]
	public class MailSrvProviderServerException : MailSrvProviderException
	{
		public MailSrvProviderServerException(string Message) : base(Message) { }
        public MailSrvProviderServerException(string message, Exception innerException) : base(message, innerException) { }
        protected MailSrvProviderServerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

	/// <summary>
	/// Thrown by CheckBreak when the stop marker file appears; it always ends BackupMessages
	/// through CanCotinueWork.
	/// </summary>
	[Serializable]
	public class MailSrvProviderUserBreakException : MailSrvProviderException
	{
		public MailSrvProviderUserBreakException(string Message) : base(Message) { }
        public MailSrvProviderUserBreakException(string message, Exception innerException) : base(message, innerException) { }
        protected MailSrvProviderUserBreakException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

	/// <summary>
	/// Errors that always stop the current backup through CanCotinueWork.
	/// </summary>
	[Serializable]
	public class MailSrvProviderFatalException : MailSrvProviderException
	{
		public MailSrvProviderFatalException(string Message) : base(Message) { }
		public MailSrvProviderFatalException(string message, Exception innerException) : base(message, innerException) { }
        protected MailSrvProviderFatalException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    #endregion
}
