/*
 * Runs one backup pass over the hosting objects chosen by the caller and records it in a
 * repository. The constructor runs init, which normalizes the parameters, sets up logging and
 * connects to the repository. The Select and Exclude methods then fill the name lists in those
 * same parameters. Dump opens a repository transaction, primes a web-server settings cache, and
 * writes progress status to the session directory while a dumper from the derived class fills a
 * MigrationDump, which is then serialized and committed. The nested CommonDumpFunction serves
 * cached per-vhost settings from external utilities, and further helpers call
 * backup_restore_helper and parse its XML for extension data, hooks and usage statistics.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using psadumpschema;
using psadumpschema.Types;
using ixvarel;
using System.IO;
using ixvarel.Logger;
using ProfLogger = ixvarel.ProfLogger;
using welratix.idna;
using System.Text.RegularExpressions;

using System.Xml.Linq;

namespace psadumpagent
{
    /// <summary>
    /// Base environment for one dump run. A derived class supplies the dumper, the structure lookup
    /// object, the main XML file name and the backup size estimate, and everything else here builds
    /// on those four members.
    /// </summary>
    public abstract class DumpEnv: CommonEnv, IDisposable
    {
        /// <summary>
        /// Shared, mutable parameter object. init rewrites several of its flags, and the Select,
        /// Exclude and validation methods replace its lists in place, so anything holding the same
        /// DumpParams sees those changes.
        /// </summary>
        protected DumpParams m_params;
        /// <summary>
        /// Built fresh at the start of every Dump call and filled by the dumper, so it stays null
        /// until Dump is first called.
        /// </summary>
        private MigrationDump m_dump;
        private RepositoryHelper m_repository;
        /// <summary>
        /// Stays null until IsSecurePasswords is first read. After that it holds the cached result
        /// of getSecurePasswordsMode.
        /// </summary>
        private bool? m_isSecurePasswords;

        /// <summary>
        /// Set only by saveMigrationDump near the end of a successful Dump. Before that, or after a
        /// failed run, it keeps its previous value.
        /// </summary>
        private string m_mainDumpFileName;
        private string m_exportFileName;

        /// <summary>
        /// Holds the names passed to BeginDomain and BeginAccount during the current Dump. Both
        /// lists are cleared at the start of Dump and let the client and domain phases skip objects
        /// that an earlier phase already handled.
        /// </summary>
        private List<string> m_dumpedDomains = new List<string>();
        private List<string> m_dumpedAccounts = new List<string>();
        private FileNameStructureCreator m_fsCreator;
        private PsaStructure m_psaStructure;
        private CommonDumpFunction m_dumpFunction;
        private List<string> m_remoteDbServers = new List<string>();
        /// <summary>
        /// Stays null until beginWriteStatus runs inside Dump. The Begin and End methods check for
        /// null, so calls made before that point only log and never write status.
        /// </summary>
        private DumpStatus m_dumpStatus;
        /// <summary>
        /// Cache for ExtensionsHooks, filled the first time the property is read.
        /// </summary>
        private Dictionary<int, Dictionary<string, bool>> m_extensionsHooks;
        private DumpStatistics m_statistics = new DumpStatistics();

        public DumpEnv(DumpParams _params)
        {
            // init is virtual and is called from the base constructor. An override therefore runs
            // before the body of the derived constructor, so it must not depend on state that body
            // sets.
            init(_params);
        }

        public abstract Tuple<ulong, ulong> CalculateBackupSize(bool incrementalBackup, bool backupToFtp);
        public abstract string getBackupMainXmlFilename();
        protected abstract PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator);
        protected abstract PsaStructure getPsaStructure();

        #region Properties
        /// <summary>
        /// Exposes the dump parameters to CommonEnv through the type it expects.
        /// </summary>
        internal override CommonParameters CommonParameters { get { return m_params; } }

        public DumpParams Params		{ get { return m_params; } }
		public MigrationDump MigrationDump	{ get { return m_dump; } }
        public DumpStatistics Statistics    { get { return m_statistics; } }
        #endregion Properties

        /// <summary>
        /// The mode is read lazily through the virtual getSecurePasswordsMode and then cached, so
        /// an override is consulted at most once per instance.
        /// </summary>
        public bool IsSecurePasswords
        {
            get
            {
                if (!m_isSecurePasswords.HasValue)
                    m_isSecurePasswords = getSecurePasswordsMode();
                return m_isSecurePasswords.Value;
            }
        }

        /// <summary>
        /// Default when a derived environment does not override it: passwords are not treated as
        /// secure.
        /// </summary>
        protected virtual bool getSecurePasswordsMode()
        {
            return false;
        }

        /// <summary>
        /// Normalizes the parameters before anything else reads them. Content switches are forced
        /// off for configuration-only dumps, mail mode falls back to DontSave when mail content is
        /// off, owner and profile defaults are filled in, and then the repository is connected. A
        /// failure anywhere here makes the constructor throw.
        /// </summary>
        protected virtual void init(DumpParams _params)
        {
            if (_params == null)
                throw new ArgumentNullException("_params");

            m_params = _params;

            initLoggers();

            // With ConfigurationOnly set, all four content flags are cleared here, so later code
            // can test the individual flags without checking ConfigurationOnly again.
            if (m_params.ConfigurationOnly)
            {
                m_params.m_dumpDomainContent = m_params.m_dumpMailContent = m_params.m_dumpDBContent = false;
                m_params.m_dumpSkinContent = false;
            }

            // The mail content mode is only meaningful when mail content is dumped. Forcing
            // DontSave keeps the two settings consistent.
            if (! m_params.m_dumpMailContent)
                m_params.m_dumpMailContentMode = DumpMailContentMode.DontSave;

            // Empty owner fields mean a server-level backup: the admin GUID, owner type "server"
            // and profile name "backup" are used.
            if (string.IsNullOrEmpty(m_params.m_backupOwnerGuid))
                m_params.m_backupOwnerGuid = defaultBackupOwnerGuid;
            
            if (string.IsNullOrEmpty(m_params.m_backupOwnerType))
                m_params.m_backupOwnerType = defaultBackupOwnerType;
            
            if (string.IsNullOrEmpty(m_params.m_backupProfileName))
                m_params.m_backupProfileName = defaultBackupProfileName;
            
            // The repository is connected during construction. A missing repository address
            // therefore surfaces as a BUFatalException from the constructor, not later from Dump.
            connectToRepository();

            // Extension data is fetched only when both the extension ID and the context file are
            // given. Any failure is logged in full and rethrown, so the environment is never built
            // with half-loaded extension data.
            if (!string.IsNullOrWhiteSpace(m_params.m_extensionId) && !string.IsNullOrWhiteSpace(m_params.m_extensionContextFile))
            {
                try
                {
                   m_params.ExtensionData = GetExtensionBackupInfo(m_params.m_extensionId, m_params.m_extensionContextFile);
                }
                catch (Exception ex)
                {
                    addDebug("Cannot get extension backup info", ex.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the admin GUID through PsaStructure. That calls the abstract getPsaStructure,
        /// possibly while the object is still being constructed.
        /// </summary>
        private string defaultBackupOwnerGuid
        {
            get
            {
                return PsaStructure.GetAdminGuid();
            }
        }

        private string defaultBackupOwnerType
        {
            get { return "server"; }
        }

        private string defaultBackupProfileName
        {
            get { return "backup"; }
        }

        public string GetDomainGuid(string name)
        {
            return PsaStructure.GetDomainGuid(name);
        }

        public string GetDomainAscName(string name)
        {
            return PsaStructure.GetDomainAscName(name);
        }

        /// <summary>
        /// Clients and resellers are both accounts, so this method and GetResellerGuid use the same
        /// account lookup.
        /// </summary>
        public string GetClientGuid(string name)
        {
            return PsaStructure.GetAccountGuid(name);
        }

        public string GetResellerGuid(string name)
        {
            return PsaStructure.GetAccountGuid(name);
        }

        /// <summary>
        /// Chooses the repository location in this order: an explicit URL with its credentials and
        /// FTP passive mode, then RepositoryHelper.DefaultDumpDirectory, then the session path.
        /// Only the URL case passes a login and password. If none is set, the dump cannot proceed.
        /// </summary>
        private void connectToRepository()
        {
            m_repository = new RepositoryHelper(this);

            if (! string.IsNullOrEmpty(m_params.m_repositoryUrl))
                m_repository.Connect(m_params.m_repositoryUrl, m_params.m_repositoryLogin, m_params.m_repositoryPassword, m_params.m_FTPPassiveMode);
            else if (! string.IsNullOrEmpty(RepositoryHelper.DefaultDumpDirectory))
                m_repository.Connect(RepositoryHelper.DefaultDumpDirectory, null, null);
            else if (! string.IsNullOrEmpty(m_params.m_sessionPath))
                m_repository.Connect(m_params.m_sessionPath, null, null);
            else
                throw new BUFatalException("Cannot make dump. The repository address is unknown.");

            // Compression and split size are copied onto the helper after connecting, so these
            // parameters apply to everything the repository writes later.
            m_repository.DoNotCompress = m_params.m_donnotCompress;
            m_repository.SplitSize = m_params.m_splitSize;
        }

        /// <summary>
        /// A negative verbose level adds no log writers at all. When the session directory exists,
        /// logging goes to psadump.log there, plus an optional second file. Otherwise it goes to
        /// the console at the same level.
        /// </summary>
        private void initLoggers()
        {
            if (m_params.m_verboseLevel >= 0)
            {
                if (null != m_params.m_sessionPath && Directory.Exists(m_params.m_sessionPath))
                {
                    Logger.AddLogWriter(new FileLogWriter("file", getPsaDumpLogPath(), m_params.m_verboseLevel));

                    // The CUSTOM_LOG environment variable, when set, names an extra log file that
                    // receives the same messages. It is only honoured when file logging is active.
                    string customLogFile = Environment.GetEnvironmentVariable("CUSTOM_LOG");
                    if (null != customLogFile)
                    {
                        Logger.AddLogWriter(new CustomFileLogWriter("custom", customLogFile, m_params.m_verboseLevel));
                    }
                }
                else
                    Logger.AddLogWriter(new ConsoleLogWriter("console", m_params.m_verboseLevel));
            }
        }

        /// <summary>
        /// Routes CommonEnv's log calls to the matching Logger level. Any LogType not listed falls
        /// back to Debug, so new values are still written rather than dropped.
        /// </summary>
        protected override void addLog(LogType logType, string message, string details)
        {
            switch (logType) {
                case LogType.ERROR:
                    Logger.Error(message, details);
                    break;

                case LogType.WARNING:
                    Logger.Warning(message, details);
                    break;

                case LogType.INFO:
                    Logger.Info(message, details);
                    break;

                case LogType.DEBUG:
                    Logger.Debug(message, details);
                    break;

                case LogType.TRACE:
                    Logger.Trace(message, details);
                    break;

                default:
                    Logger.Debug(message, details);
                    break;
            }
        }

        /// <summary>
        /// Writes the effective selection and content switches to the debug log once per Dump,
        /// after init has normalized them, so the log shows what was actually applied.
        /// </summary>
        private void initialPrintToLog()
        {
            addDebug("Start new dump:");

            addDebug("\tProfile: " + m_params.m_backupProfileName);
            addDebug("\tProfileId: " + m_params.m_backupProfileId);
            addDebug("\tDescription: " + m_params.m_description);
            addDebug("\tOwner: " + m_params.m_backupOwnerGuid);

            if (m_params.ConfigurationOnly)
                addDebug("\tDump only configuration (do not dump content)");

            if (m_params.m_dumpConfigurationMode == DumpConfigurationMode.onlyMail)
            {
                addDebug("\tDump only mail configuration and content");
                addDebug("\tDump mailboxes content: " + m_params.m_dumpMailContent.ToString());
                if (m_params.m_dumpMailContent)
                    addDebug("\tMailboxes content format: " + m_params.m_dumpMailContentMode.ToString());
            }
            else if (m_params.m_dumpConfigurationMode == DumpConfigurationMode.onlyHosting)
            {
                addDebug("\tDump only hosting configuration and content");
            }

            // This check is separate from the mail/hosting one above. In onlyMail or onlyHosting
            // mode, the general admin, server and content lines in the else branch are printed as
            // well.
            if (m_params.m_dumpConfigurationMode == DumpConfigurationMode.onlyDatabase)
            {
                addDebug("\tDump only database configuration and content");
                addDebug("\tDump databases content: " + m_params.m_dumpDBContent.ToString());
                if (m_params.m_dumpDBContent)
                    addDebug("\tMS sql database content format: " + m_params.m_msSqlDumpFormat.ToString());
            }
            else
            {
                addDebug("\tDump admin info: " + m_params.m_dumpAdminInfo.ToString());
                addDebug("\tDump server info: " + m_params.m_dumpServerInfo.ToString());
                addDebug("\tDump server license: " + m_params.DumpLicense.ToString());
                if (! m_params.ConfigurationOnly)
                {
                    addDebug("\tDump domains content: " + m_params.m_dumpDomainContent.ToString());
                    addDebug("\tDump mailboxes content: " + m_params.m_dumpMailContent.ToString());
                    if (m_params.m_dumpMailContent)
                        addDebug("\tMailboxes content format: " + m_params.m_dumpMailContentMode.ToString());
                    addDebug("\tDump databases content: " + m_params.m_dumpDBContent.ToString());
                    if (m_params.m_dumpDBContent)
                        addDebug("\tMS sql database content format: " + m_params.m_msSqlDumpFormat.ToString());
                    addDebug("\tDump skins: " + m_params.m_dumpSkinContent.ToString());
                }
            }
            addDebug("------------------------------");
        }

        /// <summary>
        /// A plain settable list. Nothing in this class fills it, so its contents come from the
        /// caller.
        /// </summary>
        public List<string> remoteDbServers
        {
            get { return m_remoteDbServers; }
            set { m_remoteDbServers = value; }
        }

        /// <summary>
        /// Only sets the flag. The reseller, client and domain lists are left alone, and Dump takes
        /// the admin branch while beginWriteStatus counts every object.
        /// </summary>
        public void SelectAll()
        {
            m_params.m_dumpAll = true;
        }

        /// <summary>
        /// Selecting the server also turns on the license dump.
        /// </summary>
        public void SelectServer()
        {
            m_params.m_dumpServerInfo = true;
            m_params.DumpLicense = true;
        }

        public void SelectAdminInfo()
        {
            m_params.m_dumpAdminInfo = true;
        }

        /// <summary>
        /// Replaces the reseller selection. A null or empty argument selects every reseller on the
        /// host. Otherwise each name is kept only if IsReseller confirms it, and the rejected names
        /// are reported together in one InformationalException through onError.
        /// </summary>
        public void SelectResellers(string[] resellers)
        {
            addDebug("Select resellers by name");

            m_params.m_resellers.Clear();
            if (resellers == null || resellers.Length == 0)
            {
                m_params.m_resellers.AddRange(PsaStructure.GetResellers());
                return;
            }

            List<string> notFoundResellers = new List<string>();

            foreach (string res in resellers)
            {
                bool isReseller = false;
                // A lookup that throws is treated the same as "not a reseller", so the name ends
                // up in the not-found report rather than aborting the selection.
                try
                {
                    isReseller = PsaStructure.IsReseller(res);
                }
                catch (Exception e) { ignoreException(e); }

                if (isReseller)
                    m_params.m_resellers.Add(res);
                else
                    notFoundResellers.Add(res);
            }

            if (notFoundResellers.Count > 0)
                onError(new InformationalException("The following resellers were not found on the host: " + string.Join(",", notFoundResellers.ToArray())));

        }

        /// <summary>
        /// Translates IDs to reseller names through PsaStructure, then reuses SelectResellers. If
        /// no ID resolves, SelectResellers is not called, the current reseller list is left as it
        /// was, and only the invalid IDs are reported.
        /// </summary>
        public void SelectResellersById(string[] resellers)
        {
            addDebug("Select resellers by ID");

            if (resellers == null || resellers.Length == 0)
            {
                SelectResellers(null);
                return;
            }

            string[] invalidResellerIds;
            resellers = this.PsaStructure.GetResellersFromId(resellers, out invalidResellerIds);
            if (resellers.Length > 0)
                SelectResellers(resellers);

            if (invalidResellerIds != null && invalidResellerIds.Length > 0)
                onError(new InformationalException("The following reseller id's were not found on the host: " + string.Join(",", invalidResellerIds)));
        }

		/// <summary>
		/// Replaces the reseller exclusion list. Null leaves it empty. The exclusions are applied
		/// later by FilterReselers.
		/// </summary>
		public void ExcludeResellers(string[] resellers)
		{
			m_params.m_excludeResellers.Clear();

			if (null != resellers)
				m_params.m_excludeResellers.AddRange(resellers);
		}

		/// <summary>
		/// Replaces the client selection. With no names given, every account for which IsClient is
		/// true is taken. Otherwise each name is checked, and names whose check fails or throws are
		/// reported together through onError.
		/// </summary>
		public void SelectClients(string[] clients)
        {
            addDebug("Select clients by name");

            m_params.m_clients.Clear();
            if (clients == null || clients.Length == 0)
            {
                foreach (string item in this.PsaStructure.GetAllAccounts())
                    if (this.PsaStructure.IsClient(item))
                        m_params.m_clients.Add(item);
                return;
            }

            List<string> notFoundClients = new List<string>();
            foreach (string item in clients)
            {
                bool isClient = false;
                try
                {
                    isClient = this.PsaStructure.IsClient(item);
                }
                catch (Exception e) { ignoreException(e); }

                if (isClient)
                    m_params.m_clients.Add(item);
                else
                    notFoundClients.Add(item);
            }

            if (notFoundClients.Count > 0)
                onError(new InformationalException("The following clients were not found on the host: " + string.Join(",", notFoundClients.ToArray())));
        }

        /// <summary>
        /// Works like SelectResellersById: IDs are resolved to client names, an empty or null
        /// argument selects all clients, and an all-invalid list leaves the previous selection in
        /// place.
        /// </summary>
        public void SelectClientsById(string[] clients)
        {
            addDebug("Select clients by ID");

            if (clients == null || clients.Length == 0)
            {
                SelectClients(null);
                return;
            }

            string[] invalidClientIds;
            clients = this.PsaStructure.GetClientsFromId(clients, out invalidClientIds);
            if (clients.Length > 0)
                SelectClients(clients);


            if ((invalidClientIds != null) && invalidClientIds.Length > 0)
                onError(new InformationalException("The following client id's were not found on the host: " + string.Join(",", invalidClientIds)));
        }

		public void ExcludeClients(string[] clients)
		{
			m_params.m_excludeClients.Clear();

			if (null != clients)
				m_params.m_excludeClients.AddRange(clients);
		}

		/// <summary>
		/// A domain counts as existing when GetDomainId returns a non-null ID for its name. A null
		/// or empty argument selects every domain. The method is virtual, so a derived environment
		/// may narrow or extend the selection.
		/// </summary>
		public virtual void SelectDomains(string[] domains)
        {
            addDebug("Select domains by name");

            m_params.m_domains.Clear();
            if (domains == null || domains.Length == 0)
            {
                m_params.m_domains.AddRange(this.PsaStructure.GetAllDomains());
                return;
            }

            List<string> notFoundDomains = new List<string>();

            foreach (string item in domains)
            {
                bool isDomain = false;
                try
                {
                    isDomain = this.PsaStructure.GetDomainId(item) != null;
                }
                catch (Exception e) { ignoreException(e); }

                if (isDomain)
                    m_params.m_domains.Add(item);
                else
                    notFoundDomains.Add(item);
            }

            if (notFoundDomains.Count > 0)
                onError(new InformationalException("The following domains were not found on the host: " + string.Join(",", notFoundDomains.ToArray())));
        }

        /// <summary>
        /// Resolves domain IDs to names and delegates to SelectDomains. Unresolved IDs are
        /// reported, and when none resolve the previous domain selection is kept.
        /// </summary>
        public void SelectDomainsById(string[] domains)
        {
            addDebug("Select domains by ID");

            if (domains == null || domains.Length == 0)
            {
                SelectDomains(null);
                return;
            }

            string[] invalidDomainIds;
            domains = this.PsaStructure.GetDomainsFromId(domains, out invalidDomainIds);
            if (domains.Length > 0)
                SelectDomains(domains);


            if ((invalidDomainIds != null) && invalidDomainIds.Length > 0)
                onError(new InformationalException("The following domain id's were not found on the host: " + string.Join(",", invalidDomainIds)));
        }

		public void ExcludeDomains(string[] domains)
		{
			m_params.m_excludeDomains.Clear();

			if (null != domains)
				m_params.m_excludeDomains.AddRange(domains);
		}

		/// <summary>
		/// Runs the whole backup inside one repository transaction. Any exception rolls the
		/// transaction back and is rethrown to the outer handler, which reports it through onError
		/// and rethrows again, so callers always see the original failure. A rollback that itself
		/// fails is swallowed so it cannot hide that failure.
		/// </summary>
		public void Dump()
        {
            try
            {
                addDebug("Begin transaction");

                m_repository.BeginTransaction();

                try
                {
                    // These lists must start empty for each run, because filterDumpedAccounts and
                    // filterDumpedDomains treat every entry as already handled in this run.
                    m_dumpedDomains.Clear();
                    m_dumpedAccounts.Clear();

                    initialPrintToLog();

                    // The web-server settings cache is filled before the dumper exists, so the
                    // later per-domain calls to dumpMimeTypes, dumpVirtualDirs and dumpErrorDocs
                    // can be answered from memory.
                    DumpFunction.fillWebSrvMngCache();
                    
                    m_fsCreator = getFileStructureCreator();
                    m_dump = new MigrationDump();

                    // The dumper comes from the derived class and gets the file-name creator built
                    // just before, so all objects it writes share one naming scheme.
                    PsaDumpagent dumper = getPsaDumpagent(m_fsCreator);
                    if (dumper == null)
                        throw new BUFatalException("Could not get dumpagent!");

                    m_dump.AgentName = dumper.getAgentName();
                    m_dump.DumpVersion = dumper.getDumpVersion();
                    // DumpOriginalVersion gets the same value as DumpVersion when the dump is
                    // created.
                    m_dump.DumpOriginalVersion = dumper.getDumpVersion();
                    m_dump.DumpFormat = dumper.getDumpFormat();
                    m_dump.contentIncluded = new CBoolean(!m_params.ConfigurationOnly);

                    // A server-info failure is reported but does not stop the dump. If
                    // dumpServerInfo throws, the extension markers are not assigned either,
                    // because that assignment comes after it in the same try block.
                    try
                    {
                        dumper.dumpServerInfo(m_dump);
                        m_dump.DumpInfo.DumpMarker = Params.ExtensionMarkers;
                    }
                    catch (Exception ex)
                    {
                        addDebug("Cannot backup server info", ex.ToString());
                        onError("Cannot backup server info", ex);
                    }

                    // Writes the expected main XML file name into the session directory before any
                    // objects are dumped. Path.Combine throws if m_sessionPath is null, which
                    // sends the run to rollback.
                    File.WriteAllText(Path.Combine(Params.m_sessionPath, "local-dump-name"),
                        getBackupMainXmlFilename()
                    );

                    // The export file name is written only when the repository has an exporter, so
                    // the export-dump-name file may be absent.
                    if (Repository.GetExporter() != null)
                    {
                        File.WriteAllText(Path.Combine(Params.m_sessionPath, "export-dump-name"),
                            Repository.GetExporter().GetDstFilePath()
                        );
                    }

                    Admin admin = null;
                    
                    // Status totals must be computed before any Begin or End call. Until
                    // beginWriteStatus creates m_dumpStatus, those calls do not save progress.
                    beginWriteStatus();

                    // A full or admin dump goes through dumpAdmin alone. The reseller, client and
                    // domain lists are used only in the else branch. An admin dump failure is
                    // reported and leaves m_dump.admin unset, but the run continues.
                    if (m_params.m_dumpAll || m_params.m_dumpAdminInfo)
                    {
                        admin = new Admin(PsaStructure.GetAdminId(), PsaStructure.GetAdminGuid(), PsaStructure.GetAdminName());
                        try
                        {
                            using (new ProfLogger.Action(ProfLogger.ActionType.AT_DUMP_ADMIN))
                                dumper.dumpAdmin(admin);

                            m_dump.admin = admin;
                        }
                        catch (Exception ex)
                        {
                            onError("Cannot backup admin settings", ex);
                        }
                    }
                    else
                    {
                        // Resellers, then clients, then domains are dumped in that order. Each
                        // later phase drops the objects already recorded by BeginAccount or
                        // BeginDomain in an earlier phase, so an object reached both through its
                        // owner and directly is dumped once.
                        bool dump_something = false;
                        int accounts_count = 0;
                        if (m_params.m_resellers != null && m_params.m_resellers.Count > 0)
                        {
                            m_dump.reseller = dumper.dumpResellers(m_params.m_resellers.ToArray());
                            dump_something = true;
                            accounts_count += m_dump.reseller.Count;
                        }

                        if (m_params.m_clients != null && m_params.m_clients.Count > 0)
                        {
                            m_dump.client = dumper.dumpClients(filterDumpedAccounts(m_params.m_clients));
                            dump_something = true;
                            accounts_count += m_dump.client.Count;
                        }

                        if (m_params.m_domains != null && m_params.m_domains.Count > 0)
                        {
                            m_dump.domain = dumper.dumpDomains(filterDumpedDomains(m_params.m_domains), m_dump);
                            dump_something = true;
                            accounts_count += m_dump.domain.Count;
                        }

                        // No selected list at all is a fatal configuration error. Selected lists
                        // that produced zero dumped objects in total are a separate fatal error.
                        // For example, 2 resellers given and 0 dumped, with no clients or domains,
                        // ends with "No objects dumped because of errors".
                        if (!dump_something)
                            throw new BUFatalException("No objects to backup!");
                        if (accounts_count == 0)
                            throw new BUFatalException("No objects dumped because of errors");
                    }

                    // Server settings are dumped for every kind of run. A failure here is
                    // non-fatal, like the server-info step.
                    try
                    {
                        using (new ProfLogger.Action(ProfLogger.ActionType.AT_DUMP_SERVER_SETTINGS))
                            dumper.dumpServerSettings(m_dump);
                    }
                    catch (Exception ex)
                    {
                        addDebug("Cannot backup server settings", ex.ToString());
                        onError("Cannot backup server settings", ex);
                    }

                    // wait content files save complete
                    dumper.WaitForMailContentSave();

                    // Runs after content saving has finished and before serialization, so
                    // suspended domains are released whether or not the serialization that follows
                    // succeeds.
                    dumper.unsuspendDomain();

                    // The serialized file names are stored in fields that MainDumpFileName and
                    // related members expose. Serialization must finish before the commit, because
                    // a throw here still triggers rollback.
                    saveMigrationDump(m_dump, m_fsCreator, out m_mainDumpFileName, out m_exportFileName);

                    addDebug("Commit transaction");
                    // Commit is the last step that can undo the run. Statistics are reported only
                    // after it succeeds.
                    m_repository.CommitTransaction();

                    addDebug("The dump finished successfully");
                    reportStatistics();
                }
                catch (Exception)
                {
                    addDebug("Rollback transaction");
                    try
                    {
                        // A rollback failure is deliberately ignored so the original exception
                        // propagates from the throw below.
                        m_repository.RollbackTransaction();
                    }
                    catch (Exception rj)
                    {
                        ignoreException(rj);
                    }
                    // Rethrowing with a bare throw keeps the original stack trace for the outer
                    // handler.
                    throw;
                }
            }
            catch (Exception ex)
            {
                onError(ex);
                throw; // make e rethrow
            }
        }

        /// <summary>
        /// Built from the profile name, profile ID, incremental creation date and LastDumpsFile, so
        /// file names depend on whether this run is incremental.
        /// </summary>
        protected FileNameStructureCreator getFileStructureCreator()
        {
            return new FileNameStructureCreator(Params.m_backupProfileName, Params.m_backupProfileId, Params.m_incrementalCreationDate, LastDumpsFile);
        }

        /// <summary>
        /// Writes one message element per exception. The inner exception is written as a nested
        /// message inside the outer one before the closing tag, so a chain of three exceptions
        /// produces three levels of nesting, all with the same severity.
        /// </summary>
        private static void writeMessage(XmlTextWriter xml, Exception ex, string svr)
        {
            xml.WriteStartElement("message");
            xml.WriteAttributeString("severity", svr);
            // Only InformationalException carries a Uuid, so only those messages get an id
            // attribute. The code attribute is the short type name of the exception.
            if (ex is InformationalException)
                xml.WriteAttributeString("id", ((InformationalException)ex).Uuid.ToString());
            xml.WriteAttributeString("code", ex.GetType().Name);
            xml.WriteStartElement("description");
            xml.WriteString(ex.Message);
            xml.WriteEndElement();
            // An optional resolution hint is taken from Exception.Data under the key "resolution"
            // and cast to string.
            if (ex.Data != null && ex.Data.Contains("resolution"))
            {
                xml.WriteStartElement("resolution");
                xml.WriteString((string)ex.Data["resolution"]);
                xml.WriteEndElement();
            }
            ex = ex.InnerException;
            if (ex != null)
                writeMessage(xml, ex, svr);

            xml.WriteEndElement();
        }

        /// <summary>
        /// Writes the final result XML from the errors that DumpStatus has collected and returns
        /// the status string. The returned value is the highest registered severity in lower case,
        /// or "error" when failed is true, with "warning" turned into "warnings". If writing
        /// throws, the error is only logged and the status computed so far is still returned.
        /// </summary>
        public static string writeExecuteResult(string sessionPath, bool failed, string resultFileName = "migration.result")
        {
            string maxstatus = DumpStatusErrors.StatusCode.Success.ToString().ToLower();
            try
            {
                // The local variable shadows the DumpStatus type name. The fully qualified name
                // psadumpagent.DumpStatus is used below to reach the static members.
                IList<DumpStatusErrors> DumpStatus = psadumpagent.DumpStatus.GetRegistredErrors();
                maxstatus = DumpStatusErrors.GetMaxStatus(DumpStatus).ToString().ToLower();
                // With an empty session path, no file is written, but the status is still computed
                // and returned.
                if (!string.IsNullOrEmpty(sessionPath))
                {
                    using (var sw = new StreamWriter(Path.Combine(sessionPath, resultFileName)))
                    {
                        XmlTextWriter xml = new XmlTextWriter(sw);
                        xml.Formatting = Formatting.Indented;
                        xml.WriteStartDocument();
                        xml.WriteStartElement("execution-result");
                        // The failed flag overrides the collected severity. For example, a run
                        // with only warnings that was marked failed reports "error".
                        if (failed)
                            maxstatus = "error";
                        if (maxstatus.Equals("warning"))
                            maxstatus = "warnings";
                        xml.WriteAttributeString("status", maxstatus);
                        xml.WriteAttributeString("local-dump-created", psadumpagent.DumpStatus.LocalDumpCreated ? "true" : "false");
                        xml.WriteAttributeString("export-dump-created", psadumpagent.DumpStatus.ExportDumpCreated ? "true" : "false");
                        foreach (DumpStatusErrors errors in DumpStatus)
                        {
                            // Objects with no events are left out, so a clean run produces an
                            // execution-result element with only its attributes.
                            if (errors.hasEvents)
                            {
                                xml.WriteStartElement("object");
                                xml.WriteAttributeString("name", errors.objectName);
                                xml.WriteAttributeString("type", errors.objectType);
                                errors.errors.ForEach(e => writeMessage(xml, e, "error"));
                                errors.warnings.ForEach(e => writeMessage(xml, e, "warning"));
                                errors.infos.ForEach(e => writeMessage(xml, e, "info"));
                                xml.WriteEndElement();
                            }
                        }
                        xml.WriteEndElement();
                        xml.WriteEndDocument();
                        xml.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.IgnoreError(ex);
            }
            return maxstatus;
        }

        public string MainDumpFileName
		{
			get { return m_mainDumpFileName; }
		}


		public string backupOwnerGUID
		{
			get
			{
				return m_params.m_backupOwnerGuid;
			}
		}

        /// <summary>
        /// Serialization is delegated to BackupDumpSerializer, which gets this environment, the
        /// owner GUID and the owner type. The two file names are read back from it after Serialize
        /// returns.
        /// </summary>
        private void saveMigrationDump(MigrationDump dump, FileNameStructureCreator fsCreator, out string mainDumpFileName, out string exportFileName)
        {
            var serializer = new BackupDumpSerializer(this, dump, fsCreator, m_params.m_backupOwnerGuid, m_params.m_backupOwnerType);
            serializer.Serialize();
            mainDumpFileName = serializer.MainDumpFileName;
            exportFileName = serializer.ExportFileName;
        }

        /// <summary>
        /// Created lazily through the abstract getPsaStructure and then reused for the life of the
        /// environment, including the calls made during init.
        /// </summary>
        public PsaStructure PsaStructure
        {
            get
            {
                if (m_psaStructure == null)
                    m_psaStructure = getPsaStructure();
                return m_psaStructure;
            }
        }

        /// <summary>
        /// Lazily creates the shared CommonDumpFunction, so its web-server caches live as long as
        /// this environment.
        /// </summary>
        public CommonDumpFunction DumpFunction
        {
            get
            {
                if (m_dumpFunction == null)
                    m_dumpFunction = new CommonDumpFunction(this);
                return m_dumpFunction;
            }
        }

        public RepositoryHelper Repository
        {
            get
            {
                return m_repository;
            }
        }

        public bool OnlyHosting
        {
            get { return m_params.m_dumpConfigurationMode == DumpConfigurationMode.onlyHosting; }
        }

        public bool OnlyMail
        {
            get { return m_params.m_dumpConfigurationMode == DumpConfigurationMode.onlyMail; }
        }

        public bool OnlyDatabase
        {
            get { return m_params.m_dumpConfigurationMode == DumpConfigurationMode.onlyDatabase; }
        }

        /// <summary>
        /// Only configuration.
        /// </summary>
        public bool ConfigurationOnly
        {
            get { return m_params.ConfigurationOnly; }
        }

        #region Data filtering

        /// <summary>
        /// Removes each excluded name from the list in place. List.Remove drops only the first
        /// match, so an excluded name that appears twice in the input leaves one copy behind.
        /// </summary>
        private void excludeList(List<string>inputList, List<string> excludeList)
        {
            if (excludeList == null || excludeList.Count == 0)
                return;

            foreach (string item in excludeList)
                inputList.Remove(item);

        }

        /// <summary>
        /// Keeps only the names present in the selected list. An empty or null selection means no
        /// restriction, and passing the same list as both arguments is a no-op.
        /// </summary>
        private void intersectList(List<string> inputList, List<string> selectedList)
        {
            if ((inputList == selectedList) || selectedList == null || selectedList.Count == 0)
                return;

            // The index advances only when an item is kept, because RemoveAt shifts the following
            // items down into the current slot.
            for (int i = 0; i < inputList.Count; )
            {
                string item = inputList[i];
                if (! selectedList.Contains(item))
                    inputList.RemoveAt(i);
                else
                    ++i;
            }
        }

        /// <summary>
        /// Selection first, then exclusion. For example, input [a,b,c] with selected [b,c,d] and
        /// excluded [c] ends as [b].
        /// </summary>
        public void FilterReselers(List<string> resellerLoginList)
        {
            intersectList(resellerLoginList, m_params.m_resellers);
            excludeList(resellerLoginList, m_params.m_excludeResellers);
        }

        public void FilterClients(List<string> clientLoginList)
        {
            intersectList(clientLoginList, m_params.m_clients);
            excludeList(clientLoginList, m_params.m_excludeClients);
        }

        public void FilterDomains(List<string> domainNameList)
        {
            intersectList(domainNameList, m_params.m_domains);
            excludeList(domainNameList, m_params.m_excludeDomains);
        }

        /// <summary>
        /// Works on a copy so the caller's parameter list is not changed, and drops the accounts
        /// already recorded by BeginAccount in this run.
        /// </summary>
        private string[] filterDumpedAccounts(List<string> accountsList)
        {
            List<string> resList = new List<string>();

            resList.AddRange(accountsList.ToArray());
            excludeList(resList, m_dumpedAccounts);

            return resList.ToArray();
        }

        private string[] filterDumpedDomains(List<string> domainsList)
        {
            List<string> resList = new List<string>();

            resList.AddRange(domainsList.ToArray());
            excludeList(resList, m_dumpedDomains);

            return resList.ToArray();
        }

        #endregion Data filtering

        /// <summary>
        /// Estimates how many accounts and domains this run will touch, so the progress status has
        /// totals. It walks resellers, their clients and all their domains through PsaStructure and
        /// applies the same filters the dumper uses.
        /// </summary>
        private void beginWriteStatus()
        {
            List<string> resellerLoginList = new List<string>();
            List<string> clientLoginList = new List<string>();
            List<string> domainNameList = new List<string>();

            int totalAccounts = 0;
            if (m_params.m_dumpAll)
            {
                // In a full dump the admin counts as one account, on top of the resellers and
                // clients counted below.
                totalAccounts = 1; // add admin
                resellerLoginList.AddRange(PsaStructure.GetResellers());
                FilterReselers(resellerLoginList);
                // Admin-owned clients and reseller-owned clients are collected before
                // FilterClients, so exclusions apply to both.
                clientLoginList.AddRange(PsaStructure.GetAdminClients());
                foreach (string login in resellerLoginList)
                {
                    clientLoginList.AddRange(PsaStructure.GetClients(login));
                    domainNameList.AddRange(PsaStructure.GetDomains(login));
                }

                FilterClients(clientLoginList);

                foreach (string login in clientLoginList)
                    domainNameList.AddRange(PsaStructure.GetDomains(login));
                
                domainNameList.AddRange(PsaStructure.GetAdminDomains());
                
                FilterDomains(domainNameList);
            }
            else
            {
                // Without a full dump, only the explicitly selected resellers, clients and domains
                // add to the totals, together with the clients and domains reached through them.
                if (m_params.m_resellers != null && m_params.m_resellers.Count > 0)
                {
                    resellerLoginList.AddRange(m_params.m_resellers);
                    foreach (string login in resellerLoginList)
                    {
                        clientLoginList.AddRange(PsaStructure.GetClients(login));
                        domainNameList.AddRange(PsaStructure.GetDomains(login));
                    }
                    FilterClients(clientLoginList);
                    foreach (string login in clientLoginList)
                    {
                        domainNameList.AddRange(PsaStructure.GetDomains(login));
                    }
                    FilterDomains(domainNameList);
                }

                if (m_params.m_clients != null && m_params.m_clients.Count > 0)
                {
                    clientLoginList.AddRange(m_params.m_clients);
                    foreach (string login in clientLoginList)
                    {
                        domainNameList.AddRange(PsaStructure.GetDomains(login));
                    }
                    FilterDomains(domainNameList);
                }

                if (m_params.m_domains != null && m_params.m_domains.Count > 0)
                {
                    domainNameList.AddRange(m_params.m_domains);
                }
                
            }

            // Totals are fixed once here. Later Begin and End calls move progress against these
            // numbers.
            totalAccounts += resellerLoginList.Count + clientLoginList.Count;
            InitMigrationStatus(totalAccounts, domainNameList.Count);
        }

        private void InitMigrationStatus(int totalAccounts, int totalDomains)
        {
            m_dumpStatus = new DumpStatus(totalAccounts, totalDomains);
        }

        /// <summary>
        /// Records the account as handled before updating status. The record is what lets later
        /// phases of Dump skip it, even if dumping it then fails.
        /// </summary>
        public void BeginAccount(string accountName)
        {
            addDebug(String.Format("Account '{0}' dump started", accountName));
            m_dumpedAccounts.Add(accountName);
            if(m_dumpStatus != null)
            {
                m_dumpStatus.BeginAccount(accountName);
                saveDumpStatus();
            }
        }

        /// <summary>
        /// Progress is saved after every start and end, so the status file follows each account
        /// step.
        /// </summary>
        public void EndAccount(string accountName)
        {
            addDebug(String.Format("Account '{0}' dump finished", accountName));
            if (m_dumpStatus != null)
            {
                m_dumpStatus.EndAccount();
                saveDumpStatus();
            }
        }

        public void BeginDomain(string domainName)
        {
            addDebug(String.Format("Domain '{0}' dump started", domainName));
            m_dumpedDomains.Add(domainName);
            if (m_dumpStatus != null)
            {
                m_dumpStatus.BeginDomain(domainName);
                saveDumpStatus();
            }
        }

        /// <summary>
        /// Unlike BeginDomain, this updates and saves the status before logging.
        /// </summary>
        public void EndDomain(string domainName)
        {
            if (m_dumpStatus != null)
            {
                m_dumpStatus.EndDomain();
                saveDumpStatus();
            }
            addDebug(String.Format("Domain '{0}' dump finished", domainName));
        }

        
		/// <summary>
		/// Thin pass-through to the repository helper, kept on the environment so dumper code only
		/// needs this object.
		/// </summary>
		public Cid AddToRepository(CidType cidType, string srcPath, string dstPath, string dstName, string[] include, string[] exclude, string user, string password)
		{
            return Repository.AddToRepository(cidType, srcPath, dstPath, dstName, include, exclude, user, password);
        }
		
		public Cid AddToRepository(CidType cidType, string srcPath, string dstPath, string dstName, string listingFile, string user, string password)
		{
            return Repository.AddToRepository(cidType, srcPath, dstPath, dstName, listingFile, user, password);
        }

        /// <summary>
        /// The incremental variant also passes the exclusion patterns from the parameters, which
        /// the other AddToRepository overloads do not.
        /// </summary>
        public Cid AddToRepositoryIncrementally(CidType cidType, string listingFilePath, 
                                                string lastIndexPath, string lastIncrementFile, string srcPath, 
                                                string dstPath, string dstName, string outIndexFilePath, SortedSet<string> dependencies, string user, string password)
        {
            return Repository.AddToRepositoryIncrementally(cidType, listingFilePath,
                                                lastIndexPath, lastIncrementFile, srcPath,
                                                dstPath, dstName, outIndexFilePath, dependencies, m_params.m_excludePatterns, 
                                                user, password);
        }

        public void AddFileToRepository(string fileName, string dstPath, string dstName)
        {
            Repository.AddFileToRepository(fileName, dstPath, dstName);
        }

        public void AddFileToRepositoryWithoutExport(string fileName, string dstPath, string dstName)
        {
            Repository.AddFileToRepositoryWithoutExport(fileName, dstPath, dstName);
        }

        /// <summary>
        /// Adds discovered file to dump.
        /// </summary>
        /// <param name="dstName">File name, dump-wise</param>
        /// <param name="size">File size</param>
        /// <param name="objectId">DB object ID</param>
        /// <param name="objectGuid">DB object GUID</param>
        /// <param name="isMain">If this file represents main part of the object; if not this file containes complimentary info (i.e. mime_resource for service layout container sites)</param>
        internal void AddDiscoveryToRepository(string dstPath, string dstName, long size, string objectId, string objectGuid, string ownerGuid, string ownerType, bool isMain)
        {
            Repository.AddDiscovered(dstPath, dstName, size, objectId, objectGuid, ownerGuid, ownerType, isMain);
        }

        /// <summary>
        /// Empty by default. A derived environment that needs a dump index overrides it.
        /// </summary>
        public virtual void CreateDumpIndex(string infoDir,  string infoFile, FileNameStructureCreator.IndexData indexData){}

        /// <summary>
        /// Writes the status to dump-status.xml in the session directory. Without a session path
        /// and with a verbose level above zero, it prints instead. Errors are ignored so that
        /// failing to report progress never stops a dump.
        /// </summary>
        private void saveDumpStatus()
        {
            if (m_dumpStatus != null)
            {
                try
                {
                    if (null != m_params.m_sessionPath)
                    {
                        var statusPath = Path.Combine(m_params.m_sessionPath, "dump-status.xml");
                        // The status is first written to a .tmp file and then moved over the real
                        // file with overwrite, so the final file is replaced only after the new
                        // content has been fully written.
                        string tmpPath = statusPath + ".tmp";
                        using (FileStream fileStream = new FileStream(tmpPath, FileMode.Create))
                            m_dumpStatus.Save(fileStream);

                        FileUtils.MoveFile(tmpPath, statusPath, true);
                    }
                    else if (0 < m_params.m_verboseLevel)
                        m_dumpStatus.Print();
                }
                catch (Exception ex)
                {
                    ignoreException(ex);
                }
            }
        }

        /// <summary>
        /// get full path to directory with root files of domain
        /// </summary>
        /// <param name="domainName">domain name</param>
        public string getDomainRootDir(string domainName)
        {
            // For example, the domain root becomes VHostDir/<ASCII domain name>, using the name
            // from GetDomainAscName.
            return Path.Combine(VHostDir, PsaStructure.GetDomainAscName(domainName));
        }

        public virtual string GetDomainWwwRootDir(string domainName)
        {
            if (string.IsNullOrEmpty(domainName))
                throw new ArgumentException("Domain name is null or empty string", "domainName");
            // The web root is the httpdocs folder under the domain root. Empty names are rejected
            // here, while getDomainRootDir itself does not check them.
            return Path.Combine(getDomainRootDir(domainName), @"httpdocs");
        }

        public virtual string GetDomainCgiBinDir(string domainName)
        {
            return Path.Combine(getDomainRootDir(domainName), @"cgi-bin");
        }

        public string getSubDomainRootDir(string domainName, string subDomainName)
        {
            // The subdomain name is converted with Idn.ToAscii, so an internationalized subdomain
            // maps to its ASCII folder under subdomains/.
            return Path.Combine(getDomainRootDir(domainName), String.Format(@"subdomains/{0}", Idn.ToAscii(subDomainName)));
        }

        public virtual string getSubDomainWwwRootDir(string domainName, string subDomainName)
        {
            if (string.IsNullOrEmpty(domainName))
                throw new ArgumentException("Domain name is null or empty string", "domainName");
            if (string.IsNullOrEmpty(subDomainName))
                throw new ArgumentException("Subdomain name is null or empty string", "subDomainName");

            return Path.Combine(getSubDomainRootDir(domainName, subDomainName), @"httpdocs");
        }

        public string getCustomButtonFile(string filename)
        {
            return Path.Combine(RootDir, String.Format(@"admin/htdocs/images/custom_buttons/{0}", filename));
        }

        /// <summary>
        /// Checks that the path is non-null, non-empty and an existing file, then runs
        /// LibSwKeyProxy with --get-instance-id and returns the trimmed output. Null or
        /// whitespace-only output gives null, not an empty string.
        /// </summary>
        public string getKeyInstanceId(string keyFilename)
        {
            if (keyFilename == null)
                throw new ArgumentNullException("keyFilename");
            if (keyFilename == string.Empty)
                throw new ArgumentException("keyFilename is empty string", "keyFilename");
            if (! File.Exists(keyFilename))
                throw new FileNotFoundException("Key file is not found", keyFilename);

            // The utility path is built from the PRODUCT_ROOT_D configuration value, and the
            // process gets a copy of the current environment variables.
            string util = Path.Combine(PsaFactory.Psafactory.psa.getConfig("PRODUCT_ROOT_D"), @"admin\bin64\LibSwKeyProxy.exe");
            string utilArgs = string.Format("--get-instance-id {0}", ExecUtils.escapeCmdArgument(keyFilename));
            addDebug(string.Format("Exec '{0}' '{1}'", util, utilArgs));
            string ret = ExecUtils.execUtil(util, utilArgs, null, new Hashtable(Environment.GetEnvironmentVariables()));
            if (ret != null && ret.Trim() != string.Empty)
                return ret.Trim();
            return null;
        }

        public bool DumpSkinContent
        {
            get { return m_params.m_dumpSkinContent; }
        }

        /// <summary>
        /// Caches per-vhost web-server settings so that per-domain dump code avoids one external
        /// process per vhost. fillWebSrvMngCache fills the caches in bulk. The dump methods check
        /// the cache and fall back to a single-vhost call when a vhost is missing.
        /// </summary>
        public class CommonDumpFunction : CommonEnv.CommonFunction
        {
            DumpEnv m_env;

            Dictionary<string, Dictionary<string, string>> m_mimeTypes;
            /// <summary>
            /// Static, so the parsed PHP handler table is shared by every environment in the
            /// process and is loaded only once.
            /// </summary>
            static Dictionary<string, Dictionary<string, string>> m_phphandlers;
            Dictionary<string, string> m_vhostVdirs;
            Dictionary<string, string> m_errorDocs;

            Dictionary<string, string> m_domainsPool;
            Dictionary<string, string> m_clientsPool;

            public CommonDumpFunction(DumpEnv env)
            {
                m_env = env;
            }

            /// <summary>
            /// Collects the domains in scope: those reachable from the selected clients and
            /// resellers, or all domains when neither is selected. It filters them, keeps the ones
            /// websrvmng can manage, expands each into its ASCII name plus internal vhosts, and
            /// runs websrvmng in bulk for MIME types, virtual directories and error documents.
            /// </summary>
            public void fillWebSrvMngCache()
            {
                List<string> domainList = new List<string>();

                if (0 < m_env.Params.Clients.Count || 0 < m_env.Params.Resellers.Count)
                {
                    // HashSets remove duplicates when the same client or domain is reached through
                    // more than one reseller.
                    HashSet<string> uniqueDomains = new HashSet<string>();
                    HashSet<string> uniqueClients = new HashSet<string>(m_env.Params.Clients);
                    m_env.Params.Resellers.ForEach(reseller =>
                    {
                        uniqueClients.UnionWith(m_env.PsaStructure.GetClients(reseller));
                        uniqueDomains.UnionWith(m_env.PsaStructure.GetDomains(reseller));
                    });
                    foreach (var client in uniqueClients)
                        uniqueDomains.UnionWith(m_env.PsaStructure.GetDomains(client));
                    domainList.AddRange(uniqueDomains);
                }
                else
                    domainList.AddRange(m_env.PsaStructure.GetAllDomains());

                // Domain exclusions and the domain selection apply here too, so the cache holds
                // only vhosts that may actually be dumped.
                m_env.FilterDomains(domainList);
                domainList = domainList.FindAll(d => m_env.PsaStructure.IsDomainManagableByWebSrvMng(d));

                m_env.addTrace(string.Format("Fill websrvmng cache for the following domains: {0}", string.Join(",", domainList)));
                // With no manageable domains the method returns before any temp file is created,
                // and the caches stay null, so every later lookup uses the single-vhost fallback.
                if (0 == domainList.Count)
                {
                    m_env.addDebug("Skip filling of websrvmng cache because no one domain with hositng was found in selected domains");
                    return;
                }

                List<string> domainNameList = new List<string>();
                foreach (string item in domainList)
                {
                    domainNameList.Add(m_env.PsaStructure.GetDomainAscName(item));
                    domainNameList.AddRange(m_env.PsaStructure.GetSubscriptionInternalVhosts(item, true));
                }

                // Both temp files are reused for all calls below, and the finally block removes
                // them even when a call throws.
                string list_tmp_file = CommonEnv.GetTempFileName("de-fwsmc-domains");
                string result_file = CommonEnv.GetTempFileName("de-fwsmc-result");

                try
                {
                    using (StreamWriter sw = new StreamWriter(list_tmp_file))
                        domainNameList.ForEach(d => sw.WriteLine(d));

                    // The MIME-type and vdir calls both read the same one-name-per-line list, so
                    // the list is written once before them.
                    fillMimeTypes(list_tmp_file, result_file);
                    fillVdirs(list_tmp_file, result_file);

                    using (StreamWriter sw = new StreamWriter(list_tmp_file))
                        sw.WriteLine(string.Join(";", domainNameList));

                    // Error documents are fetched only for vhosts that have them enabled, in
                    // batches of ten names, each batch written to the reused list file.
                    var vhosts = m_env.PsaStructure.GetVhostsWithEnabledErrorDocs(domainList);
                    int step = 10;
                    // Here end is the batch length passed to GetRange, not an end index. With 23
                    // vhosts the batches are (0,10), (10,10) and (20,3). Then start is 30, end
                    // becomes -7 and the loop stops. With 0 vhosts the first end is 0, so no batch
                    // runs.
                    for (int start = 0, end = (start + step <= vhosts.Count) ? step : vhosts.Count - start; 0 < end; 
                                    start += step, end = (start + step <= vhosts.Count) ? step : vhosts.Count - start)
                    {
                        var currentVhosts = vhosts.GetRange(start, end);
                        using (StreamWriter sw = new StreamWriter(list_tmp_file))
                            currentVhosts.ForEach(d => sw.WriteLine(d));

                        fillErrorDocs(list_tmp_file, result_file);
                    }
                }
                finally
                {
                    // Deletion is attempted only for files that exist, and TryDeleteFile is used
                    // so cleanup does not replace an exception from the try block.
                    if (File.Exists(list_tmp_file))
                        FileUtils.TryDeleteFile(list_tmp_file);

                    if (File.Exists(result_file))
                        FileUtils.TryDeleteFile(result_file);
                }
            }

            /// <summary>
            /// Each call rebuilds the cache. Any failure of the utility or the parse is only a
            /// warning, and vhosts parsed before the failure stay in the cache.
            /// </summary>
            private void fillMimeTypes(string domainListFile, string resultFile)
            {
                m_mimeTypes = new Dictionary<string, Dictionary<string, string>>();
                try
                {
                    // execute utility
                    string args = "--get-vhosts-mime-types " + ExecUtils.escapeCmdArgument("--vhost-names=" + domainListFile) + " " +
                                                    ExecUtils.escapeCmdArgument("--output-file=" + resultFile);
                    string util = getWebsrvmngUtilPath();
                    m_env.addDebug(@"Exec '" + util + @"' '" + args + @"'");
                    ExecUtils.ExecResult ret = ExecUtils.execExtUtil(util, args, null, null);

                    // A non-zero exit code is turned into an exception that the outer catch
                    // reduces to a warning, leaving the MIME cache empty.
                    if (ret.ExitCode != 0)
                        throw new UtilExecutionException("Error in execute ''websrvmng' " + args + @"':" + Environment.NewLine + ret.OutputString);

                    // parse output
                    XmlDocument xmlDoc = new XmlDocument();
                    // External resolution is switched off, so loading the utility's output does
                    // not fetch DTDs or entities from elsewhere.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(resultFile);

                    for (int i = 0; i < xmlDoc.DocumentElement.ChildNodes.Count; ++i)
                    {
                        XmlNode vhostXml = xmlDoc.DocumentElement.ChildNodes[i];

                        // A child that is not a vhost element stops parsing of the remaining
                        // children. Since this throws inside the outer try, it ends up as the
                        // general warning.
                        if (vhostXml.Name != "vhost")
                            throw new InvalidOperationException(string.Format("Unexpected node name '{0}'. Excepcted 'vhost'", vhostXml.Name));

                        string vhost = vhostXml.Attributes["name"].Value;

                        // Errors for a single vhost, including error messages reported in its
                        // node, only skip that vhost. Its cache entry is then missing, and
                        // dumpMimeTypes later queries it on its own.
                        try
                        {
                            checkNodeForErrors(vhostXml);

                            Dictionary<string, string> vhostMimes = new Dictionary<string, string>();
                            XmlNodeList mimeTypesXml = vhostXml.SelectNodes("mime-types/mime-type");
                            if (null != mimeTypesXml && 0 < mimeTypesXml.Count)
                            {
                                for (int j = 0; j < mimeTypesXml.Count; ++j)
                                    vhostMimes[mimeTypesXml[j].Attributes["ext"].Value] = mimeTypesXml[j].Attributes["value"].Value;
                            }

                            // The key is the vhost name exactly as the utility returned it.
                            // dumpMimeTypes looks entries up by the ASCII name, prefixed with the
                            // subdomain when there is one.
                            m_mimeTypes[vhost] = vhostMimes;
                        }
                        catch (Exception ex)
                        {
                            m_env.addWarning(string.Format("Cannot get mime-types for vhost '{0}'", vhost), ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // warning only
                    m_env.addWarning(@"Cannot dump vhost mime types", ex.Message);
                }
            }

            /// <summary>
            /// Stores the raw inner XML of each vhost's vdirs element. If the element is missing,
            /// SelectSingleNode returns null, the property access throws, and that vhost gets only
            /// a warning.
            /// </summary>
            private void fillVdirs(string domainListFile, string resultFile)
            {
                m_vhostVdirs = new Dictionary<string, string>();
                try
                {
                    // execute utility
                    string args = "--list-vhosts-vdirs  " + ExecUtils.escapeCmdArgument("--vhost-names=" + domainListFile) + " " +
                                                    ExecUtils.escapeCmdArgument("--output-file=" + resultFile);
                    string util = getWebsrvmngUtilPath();
                    m_env.addDebug(@"Exec '" + util + @"' '" + args + @"'");
                    ExecUtils.ExecResult ret = ExecUtils.execExtUtil(util, args, null, null);

                    if (ret.ExitCode != 0)
                        throw new UtilExecutionException("Error in execute ''websrvmng' " + args + @"':" + Environment.NewLine + ret.OutputString);

                    // parse output
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(resultFile);

                    for (int i = 0; i < xmlDoc.DocumentElement.ChildNodes.Count; ++i)
                    {
                        XmlNode vhostXml = xmlDoc.DocumentElement.ChildNodes[i];

                        if (vhostXml.Name != "vhost")
                            throw new InvalidOperationException(string.Format("Unexpected node name '{0}'. Excepcted 'vhost'", vhostXml.Name));

                        string vhost = vhostXml.Attributes["name"].Value;

                        try
                        {
                            checkNodeForErrors(vhostXml);

                            m_vhostVdirs[vhost] = vhostXml.SelectSingleNode("vdirs").InnerXml;
                        }
                        catch (Exception ex)
                        {
                            m_env.addWarning(string.Format("Cannot get vdirs for vhost '{0}'", vhost), ex.Message);
                            m_env.addDebug(string.Format("Cannot get vdirs for vhost '{0}'", vhost), ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // warning only
                    m_env.addWarning(@"Cannot dump vhosts vdirs", ex.Message);
                }
            }

            /// <summary>
            /// The dictionary is created only once and is not reset, because this method runs once
            /// per batch of ten vhosts and must keep the results of earlier batches.
            /// </summary>
            private void fillErrorDocs(string domainListFile, string resultFile)
            {
                if (null == m_errorDocs)
                    m_errorDocs = new Dictionary<string, string>();

                try
                {
                    // execute utility
                    string args = "--get-vhosts-error-docs  " + ExecUtils.escapeCmdArgument("--vhost-names=" + domainListFile) + " " +
                                                    ExecUtils.escapeCmdArgument("--output-file=" + resultFile);
                    string util = getWebsrvmngUtilPath();
                    m_env.addDebug(@"Exec '" + util + @"' '" + args + @"'");
                    ExecUtils.ExecResult ret = ExecUtils.execExtUtil(util, args, null, null);

                    if (ret.ExitCode != 0)
                        throw new UtilExecutionException("Error in execute ''websrvmng' " + args + @"':" + Environment.NewLine + ret.OutputString);

                    // parse output
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(resultFile);

                    for (int i = 0; i < xmlDoc.DocumentElement.ChildNodes.Count; ++i)
                    {
                        XmlNode vhostXml = xmlDoc.DocumentElement.ChildNodes[i];

                        if (vhostXml.Name != "vhost")
                            throw new InvalidOperationException(string.Format("Unexpected node name '{0}'. Excepcted 'vhost'", vhostXml.Name));

                        string vhost = vhostXml.Attributes["name"].Value;

                        try
                        {
                            checkNodeForErrors(vhostXml);

                            m_errorDocs[vhost] = vhostXml.SelectSingleNode("error-docs").InnerXml;
                        }
                        catch (Exception ex)
                        {
                            m_env.addWarning(string.Format("Cannot get error docs for vhost '{0}'", vhost), ex.Message);
                            m_env.addDebug(string.Format("Cannot get error docs for vhost '{0}'", vhost), ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // warning only
                    m_env.addWarning(@"Cannot dump vhosts error docs", ex.Message);
                }
            }

            /// <summary>
            /// Joins the inner XML of every error/message child with commas and throws an
            /// InformationalException when there is at least one. For example, messages "x" and "y"
            /// give "x,y". A node without messages passes silently.
            /// </summary>
            private void checkNodeForErrors(XmlNode node)
            {
                XmlNodeList messages = node.SelectNodes("error/message");
                
                string err_msg = string.Empty;
                if (null != messages && 0 < messages.Count)
                {
                    for (int i = 0; i < messages.Count; ++i)
                    {
                        if (0 < err_msg.Length)
                            err_msg += ",";
                        err_msg += messages[i].InnerXml;
                    }
                }

                if (0 < err_msg.Length)
                    throw new InformationalException(err_msg);
            }

            /// <summary>
            /// Builds the vhost key from the subdomain and domain ASCII names, for example "blog"
            /// and "example.com" give "blog.example.com". It then returns the cached map or queries
            /// the single vhost with getMimeTypes. On failure it warns, with a hint to reconfigure
            /// the site, and returns null.
            /// </summary>
            public Dictionary<string, string> dumpMimeTypes(string domainName, string subDomainAscName)
            {
                string domainAscName = m_env.PsaStructure.GetDomainAscName(domainName);
                try
                {
                    if (!string.IsNullOrEmpty(subDomainAscName))
                        domainAscName = subDomainAscName + "." + domainAscName;

                    if (null != m_mimeTypes && m_mimeTypes.ContainsKey(domainAscName))
                        return m_mimeTypes[domainAscName];
                    return getMimeTypes(m_env, domainAscName);
                }
                catch (Exception ex)
                {
                    m_env.addWarning("Unable to get mime types configuration for backing up of '" + domainAscName + "'. " + 
                                        m_env.getReconfigureWebSiteMessage(domainAscName), ex.Message);
                }
                return null;
            }

            public string  dumpVirtualDirs(string domainName, string subDomainAscName)
            {
                string domainAscName = m_env.PsaStructure.GetDomainAscName(domainName);

                try
                {
                    // This check uses IsNullOrWhiteSpace, so a whitespace-only subdomain is
                    // ignored here, while dumpMimeTypes and dumpErrorDocs use IsNullOrEmpty.
                    if (!string.IsNullOrWhiteSpace(subDomainAscName))
                        domainAscName = subDomainAscName + "." + domainAscName;

                    if (null != m_vhostVdirs && m_vhostVdirs.ContainsKey(domainAscName))
                        return m_vhostVdirs[domainAscName];

                    // Fallback for a vhost missing from the cache: --list-vdirs for that one
                    // vhost, with all output lines joined without separators.
                    string[] res = m_env.execUtil(WebSrvMngPath, "--list-vdirs " + ExecUtils.escapeCmdArgument("--vhost-name=" + domainAscName),
                                                    null, null, true);
                    return null != res ? string.Join(string.Empty, res) : null;
                }
                catch (Exception ex)
                {
                    m_env.addWarning("Unable to get list of virtual directories for backing up of '" + domainAscName + "'. " +
                                        m_env.getReconfigureWebSiteMessage(domainAscName), ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Reads the default value of the Packages\mailserver key, which names the active mail
            /// package. "none", an empty value and the one remote-only value listed all mean no
            /// local server. Otherwise the named subkey must also exist.
            /// </summary>
            private static bool isLocalMailServerAvailable()
            {
                using (var packagesKey = Config.OpenSubKey(@"Packages\mailserver"))
                    if (null != packagesKey) {
                        string value = packagesKey.GetValue(null) as string;
                        if (value != null && value != "none" && value != "" && value != "smartermail_remote")
                            using (var activeKey = packagesKey.OpenSubKey(value))
                                if (null != activeKey)
                                    return true;
                    }
                return false;
            }

            /// <summary>
            /// Returns null when there is no local mail server or when mailmng fails. Otherwise it
            /// returns the joined, trimmed output of --get-max-letter-size.
            /// </summary>
            public string getMaxLetterSize()
            {
                if (!isLocalMailServerAvailable())
                {
                    m_env.addDebug("Local mailserver is not available. Ignoring max letter size option.");
                    return null;
                }
                try
                {
                    string[] res = m_env.execUtil("mailmng", "--get-max-letter-size");
                    return string.Join(string.Empty, res).Trim();
                }
                catch (Exception ex)
                {
                    m_env.addWarning("Unable to get mail server max letter size", ex.Message);
                }

                return null;
            }

            /// <summary>
            /// Same pattern as dumpMimeTypes: a cache hit is returned directly, a miss goes to
            /// getErrorDocuments for that vhost, and any exception becomes a warning with a null
            /// result.
            /// </summary>
            public string dumpErrorDocs(string domainName, string subDomainAscName)
            {
                string domainAscName = m_env.PsaStructure.GetDomainAscName(domainName);
                try
                {
                    if (!string.IsNullOrEmpty(subDomainAscName))
                        domainAscName = subDomainAscName + "." + domainAscName;

                    if (null != m_errorDocs && m_errorDocs.ContainsKey(domainAscName))
                        return m_errorDocs[domainAscName];

                    return getErrorDocuments(m_env, domainAscName);
                }
                catch (Exception ex)
                {
                    m_env.addWarning(string.Format("Cannot get errordocs of domain '{0}'", domainName), ex.Message);
                }

                return null;
            }

            /// <summary>
            /// Runs aspnetcfg for machine-level settings of the given ASP.NET version. Unlike the
            /// websrvmng helpers, a non-zero exit throws to the caller rather than producing a
            /// warning.
            /// </summary>
            public static string GetGlobalAspNetConfig(CommonEnv env, Version version)
            {
                string args = string.Format("--get-params --machine --version={0}", version);
                string util = Path.Combine(PsaFactory.Psafactory.psa.getConfig("PRODUCT_ROOT_D"), @"admin\bin\aspnetcfg");

                env.addDebug(@"Exec '" + util + @"' '" + args + @"'");
                ExecUtils.ExecResult execRes = ExecUtils.execExtUtil(util, args, null, null);

                if (execRes.ExitCode != 0)
                    throw new UtilExecutionException("Error in execute ''aspnetcfg' " + args + @"':" + Environment.NewLine + execRes.OutputString);

                return execRes.OutputString;
            }

            private string getWebsrvmngUtilPath()
            {
                return Path.Combine(RootDir, @"admin\bin64\websrvmng");
            }

            /// <summary>
            /// The first caller loads the handler table from the database and every later caller
            /// gets the same dictionary, even if it passes a different environment.
            /// </summary>
            public static Dictionary<string, Dictionary<string, string>> GetPhpHandlers(DumpEnv env)
            {
                if (null != m_phphandlers)
                    return m_phphandlers;


                m_phphandlers = new Dictionary<string, Dictionary<string, string>>();
                // Only rows for the local service node in the phphandlers section are read.
                string queryString = 
                    "SELECT name, value FROM ServiceNodeEnvironment AS e INNER JOIN ServiceNodes AS n ON e.serviceNodeId = n.id WHERE n.ipAddress = 'local' AND section = 'phphandlers'";
                using (PSASQLRecordSet qr = env.db.query(queryString))
                {
                    while (qr.next())
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        try
                        {
                            Dictionary<string, string> currentHandler = new Dictionary<string, string>();
                            // Each value is XML with a handler root, and each child element
                            // becomes a key with its text as the value. A row without a handler
                            // root is skipped silently. A row that fails to parse is logged at
                            // debug level and skipped.
                            doc.LoadXml(qr["value"]);
                            XmlNode handlerNode = doc.SelectSingleNode("handler");
                            if (null != handlerNode)
                            {
                                for (int i = 0; i < handlerNode.ChildNodes.Count; ++i)
                                    currentHandler[handlerNode.ChildNodes[i].Name] = handlerNode.ChildNodes[i].InnerText;
                                m_phphandlers[qr["name"]] = currentHandler;
                            }
                        }
                        catch (Exception e)
                        {
                            env.addDebug(string.Format("Unable to parse PHP handler '{0}' description: {1}\n{2}", qr["name"], e.Message, qr["value"]), e.ToString());
                        }
                    }
                }

                return m_phphandlers;
            }
        }

        /// <summary>
        /// Loaded on first read by running backup_restore_helper --get-extensions-hooks. Each hooks
        /// element maps its integer id attribute to its other attributes, with "true" read as true
        /// and any other value as false. For example, id="5" backup="true" restore="no" gives 5 →
        /// {backup: true, restore: false}.
        /// </summary>
        public Dictionary<int, Dictionary<string, bool>> ExtensionsHooks
        {
            get 
            {
                if (m_extensionsHooks == null)
                {
                    // The cache is assigned before parsing, so after a failed parse later reads
                    // return whatever had been added and do not run the helper again.
                    m_extensionsHooks = new Dictionary<int, Dictionary<string, bool>>();

                    var result = execApiCli("backup_restore_helper", new Dictionary<string, string> {{"--get-extensions-hooks", null}});

                    try
                    {
                        var xml = XDocument.Parse(result.OutputString);
                        foreach (var e in xml.Descendants("hooks"))
                        {
                            addDebug(string.Format("Add extension hook for {0}", e.Attribute("id").Value));
                            m_extensionsHooks[(int)e.Attribute("id")] =
                                e.Attributes().Where(a => a.Name != "id").ToDictionary(a => a.Name.LocalName, a => a.Value == "true");
                        }
                    }
                    catch (Exception ex)
                    {
                        addDebug(ex.ToString());
                        throw new ApiCliExecutionException("backup_restore_helper utility returned incorrect result", result);
                    }
                }

                return m_extensionsHooks;
            }
        }

        /// <summary>
        /// Asks backup_restore_helper for the data an extension wants backed up. It returns a tuple
        /// of the extension name, marker strings, config text, file paths, and a map from database
        /// ID to table names. Malformed output throws from XDocument.Parse to the caller.
        /// </summary>
        public Tuple<string, List<string>, string, List<string>, Dictionary<string, List<string>>> GetExtensionBackupInfo(string extensionId, string contextFile)
        {
            var parameters = new Dictionary<string, string>();

            parameters["--get-extension-data-for-backup"] = extensionId;
            parameters["-context-file"] = contextFile;

            var result = execApiCli("backup_restore_helper", parameters);

            var xml = XDocument.Parse(result.OutputString);

            var root = xml.Root;

            var dbs = new Dictionary<string, List<string>>();

            foreach (var dbE in root.Elements("db"))
            {
                // A db element without table children maps to null, not to an empty list.
                // IsDatabaseIncluded and GetIncludedDatabaseTables check the null case separately.
                dbs[(string)dbE.Attribute("id")] =
                    dbE.Elements("table").Count() > 0 ? dbE.Elements("table").Select(e => e.Value).ToList() : (List<string>)null;
            }

            List<string> files;

            // Files default to an empty list, never null. The name and config values are null when
            // their attribute or element is missing.
            if (root.Elements("file").Count() > 0)
            {
                files =
                    root.Elements("file")
                        .Select(e => e.Value).ToList();
            }
            else
            {
                files = new List<string>();
            }

            return
                Tuple.Create<string, List<string>, string, List<string>, Dictionary<string, List<string>>>
                         (
                             root.Attribute("name")?.Value,
                             root.Elements("marker")
                                .Select(e => e.Value)
                                .ToList(),
                             root.Element("config")?.Value,
                             files,
                             dbs
                         );
        }

        /// <summary>
        /// Runs the extension's backup hook for one object. An object ID is sent only for
        /// non-server objects. The reply is parsed into an Extension, the include and exclude lists
        /// and an optional package path. Any parse error is logged and rethrown as
        /// ApiCliExecutionException with the raw result.
        /// </summary>
        public Tuple<Extension, List<string>, List<string>, string> execBackupExtensionUtil(int extensionId, BackupObjectType objectType, string objectId = null)
        {
            var parameters = new Dictionary<string, string>();

            parameters["--backup-extension"] = extensionId.ToString();
            parameters["-object-type"] = ObjectTypeName(objectType);
            if (objectType != BackupObjectType.server)
                parameters["-object-id"] = objectId;

            var result = execApiCli("backup_restore_helper", parameters);

            try
            {
                var xml = XDocument.Parse(result.OutputString);

                var ext = new Extension()
                              {
                                  name = (string)xml.Root.Attribute("name"),
                                  version = (string)xml.Root.Attribute("version"),
                                  release = (string)xml.Root.Attribute("release"),
                                  config = xml.Root.Element("config")?.Value
                              };

                // The enabled flag is set only when the attribute exists, so a missing attribute
                // leaves it at the Extension default.
                if (xml.Root.Attribute("enabled") != null)
                    ext.enabled = new CBoolean((string)xml.Root.Attribute("enabled"));

                List<string> include = null, exclude = null;
                string pkg = null;

                // Without a content element, include, exclude and the package stay null and the
                // webspace paths are not assigned.
                var content = xml.Root.Element("content");

                if (content != null)
                {
                    include =
                        content.Descendants("include")
                            .Select(e => e.Value)
                            .ToList();
                    exclude =
                        content.Descendants("exclude")
                            .Select(e => e.Value)
                            .ToList();
                    ext.wespacePaths =
                        content.Descendants("webspace")
                            .Select(e => e.Value)
                            .ToList();
                    // The package is the first package element found anywhere under content, at
                    // any depth.
                    pkg = content.Descendants().FirstOrDefault(e => e.Name == "package")?.Value;
                }

                // Settings are null when there is no settings element. A setting's value encoding
                // is parsed by enum name, so an unknown name throws and ends in the
                // ApiCliExecutionException below.
                ext.settings =
                    xml.Root.Element("settings")?.Descendants("setting")
                        .Select(
                            e =>
                                new NameValueElement((string)e.Element("name"), (string)e.Element("value"),
                                    e.Element("value").Attribute("encoding") != null
                                        ? (Encoding?)
                                            Enum.Parse(typeof(Encoding), e.Element("value").Attribute("encoding").Value)
                                        : null))
                        .ToList();

                return Tuple.Create(ext, include, exclude, pkg);
            }
            catch (Exception ex)
            {
                addDebug(ex.ToString());
                throw new ApiCliExecutionException("backup_restore_helper utility returned incorrect result", result);
            }
        }

        /// <summary>
        /// Sends the same object arguments as execBackupExtensionUtil. The helper's output is
        /// ignored, so only a failure raised by execApiCli reaches the caller.
        /// </summary>
        public void execPostBackupExtensionUtil(int extensionId, BackupObjectType objectType, string objectId = null)
        {
            var parameters = new Dictionary<string, string>();

            parameters["--post-backup-extension"] = extensionId.ToString();
            parameters["-object-type"] = ObjectTypeName(objectType);
            if (objectType != BackupObjectType.server)
                parameters["-object-id"] = objectId;

            execApiCli("backup_restore_helper", parameters);
        }


        public string GetAccountSkeletonDir(string AccountId)
        {
            return Path.Combine(VHostDir, string.Format(@".skel/{0}", AccountId));
        }

        /// <summary>
        /// Forward slashes in the place are converted to backslashes. For example, "a/b" becomes
        /// RootDir\admin\htdocs\skins\a\b.
        /// </summary>
        public string GetSkinDir(string place)
        {
            return Path.Combine(RootDir, @"admin\htdocs\skins\" + place.Replace('/', '\\'));
        }

		/// <summary>
		/// A configured mysqldump path wins. Otherwise the bundled BackupUtils copy under the panel
		/// admin bin directory is used.
		/// </summary>
		public string GetMysqlDumpBinaryPath()
		{
			if (!string.IsNullOrEmpty(m_params.m_mysqlDumpBinaryPath))
				return m_params.m_mysqlDumpBinaryPath;
			return Path.Combine(PanelAdminBinDir, @"BackupUtils\mysqldump.exe");
		}

		/// <summary>
		/// Appends each non-empty line of listmng list-members to members and returns true. On
		/// failure it reports through onError and returns false. Members added before the failure
		/// stay in the list.
		/// </summary>
		public bool GetMailListInfo(string maillistName, string domainName, ref string adminEmail, List<string> members)
        {
            try
            {
                string[] mailMembers = execUtil(@"listmng", string.Format(@"list-members {0} {1}", ExecUtils.escapeCmdArgument(maillistName), ExecUtils.escapeCmdArgument(PsaStructure.GetDomainAscName(domainName))));
                foreach (string member in mailMembers)
                    if (!string.IsNullOrEmpty(member))
                        members.Add(member);

                return true;
            }
            catch (Exception ex)
            {
                onError(string.Format("Cannot dump mail list '{0}@{1}'", maillistName, domainName), ex);
            }
            return false;
        }

		private string getPsaDumpLogPath()
		{
			return Path.Combine(m_params.m_sessionPath, @"psadump.log");
		}

        /// <summary>
        /// Sends a one-line XML usage report to backup_restore_helper after a successful commit. A
        /// failure in building or sending the report is only logged at debug level.
        /// </summary>
        private void reportStatistics()
        {
            string storUsageType = "local";
            string extName = "";
            
            if (Params.ExportTarget != null)
            {
                var match = Regex.Match(Params.ExportTarget.Url, @"^ext://([^/]+)");
                if (match.Success)
                {
                    storUsageType = "extension";
                    extName = match.Groups[1].Value;
                }
                else if (Regex.IsMatch(Params.ExportTarget.Url, @"^ftps?://"))
                    storUsageType = "foreign-ftp";
            }
            
            var mainDumpInfo = GetMainDumpInfo();

            var type = mainDumpInfo.Item1;
            var objId = mainDumpInfo.Item4;
            
            // Any non-empty incremental creation date marks the dump as incremental.
            string incremental = string.IsNullOrEmpty(Params.m_incrementalCreationDate) ? "false" : "true";

            try
            {
                // The dump size is divided by 1048576 (2^20) before reporting. The per-kind counts
                // and sizes are passed through as m_statistics holds them.
                string info =
                    string.Format(
                        "<stat>" +
                            "<storage><type>{0}</type><name>{1}</name></storage>" +
                            "<object><type>{2}</type><id>{3}</id></object>" +
                            "<dump><incremental>{4}</incremental><size>{5}</size></dump>" +
                            "<vhost><count>{6}</count><size>{7}</size><dumpsize>{8}</dumpsize></vhost>" +
                            "<db><count>{9}</count><size>{10}</size><dumpsize>{11}</dumpsize></db>" +
                            "<mail><count>{12}</count><size>{13}</size><dumpsize>{14}</dumpsize></mail>" +
                        "</stat>",
                        storUsageType,
                        extName,
                        type,
                        objId,
                        incremental,
                        m_statistics.DumpSize / 1048576,
                        m_statistics.VhostDumpsCount,
                        m_statistics.VhostSizeOnFS,
                        m_statistics.VhostSizeDumped,
                        m_statistics.DbDumpsCount,
                        m_statistics.DbSizeOnFS,
                        m_statistics.DbSizeDumped,
                        m_statistics.MailDumpsCount,
                        m_statistics.MailSizeOnFS,
                        m_statistics.MailSizeDumped
                    );

                var parameters = new Dictionary<string, string>();
                parameters["--report-backup-info"] = info;

                execApiCli("backup_restore_helper", parameters);

            }
            catch (Exception e)
            {
                addDebug(e.Message);
            }
        }

        /// <summary>
        /// No include map means every database is included. Once a map exists, only its keys are
        /// included.
        /// </summary>
        public bool IsDatabaseIncluded(string id)
        {
            if (Params.ExtensionIncludeDatabases == null)
                return true;

            return Params.ExtensionIncludeDatabases.ContainsKey(id);
        }

        /// <summary>
        /// Keeps in the extension's include map only the database IDs that exist for this domain's
        /// subscription. Every other ID is removed with a warning naming the extension and the
        /// subscription.
        /// </summary>
        public void ValidateIncludedDatabases(string domainId, string domainName)
        {
            if (Params.ExtensionIncludeDatabases == null || Params.ExtensionName == null)
                return;

            var ids = new List<string>();
            
            using (var res = db.query("SELECT `id` FROM `data_bases` WHERE `dom_id` = ?", domainId))
            {
                while (res.next())
                {
                    ids.Add(res[0]);
                }
            }

            // Iterating over a copy of the keys is needed because removing from a Dictionary while
            // enumerating its Keys collection throws InvalidOperationException.
            foreach (var id in Params.ExtensionIncludeDatabases.Keys.ToArray())
            {
                if (!ids.Contains(id))
                {
                    Params.ExtensionIncludeDatabases.Remove(id); 
                    addWarning(string.Format(
                        "The database #{0} passed by the extension '{1}' does not exist or belong to the subscription '{2}'. It shall not be backed up.", 
                        id, Params.ExtensionName, domainName));
                }
            }
        }
        /// <summary>
        /// A null return means no table restriction: there is no extension map, the database is not
        /// listed, or it is listed with a null or empty table list. Otherwise it returns the
        /// requested tables that exist and warns about the rest. For example, requested [a,b] with
        /// existing [a] returns [a] and warns about 'b'. If no requested table exists, an empty
        /// list is returned and the warning says no content will be backed up.
        /// </summary>
        public List<string> GetIncludedDatabaseTables(string dbId, string dbName, List<string> existentTables)
        {
            if (Params.ExtensionIncludeDatabases == null || Params.ExtensionName == null)
                return null;

            if (!Params.ExtensionIncludeDatabases.ContainsKey(dbId) 
                || Params.ExtensionIncludeDatabases[dbId] == null 
                || Params.ExtensionIncludeDatabases[dbId].Count == 0)
            {
                return null;
            }

            var intersection = new List<string>();
            var missed = new List<string>();

            foreach (var table in Params.ExtensionIncludeDatabases[dbId])
            {
                if (existentTables.Contains(table))
                    intersection.Add(table);
                else
                    missed.Add(table);
            }

            if (missed.Count > 0)
            {
                addWarning(string.Format(
                    "The following tables passed by the extension '{0}' do not exist in the database #{1} '{2}': {3}. {4}",
                    Params.ExtensionName, dbId, dbName, string.Join(", ", missed.Select(t => string.Format("'{0}'", t))),
                    intersection.Count > 0
                        ? "They shall not be backed up."
                        : "The database content shall not be backed up."
                    ));
            }

            return intersection;
        }

        /// <summary>
        /// Stopping is signalled by a task_stopped file in the session directory. Long-running dump
        /// code can call this between steps to abort with a fatal error.
        /// </summary>
        public void CheckProgramTerminated()
        {
            if (File.Exists(Path.Combine(Params.m_sessionPath, "task_stopped")))
                throw new BUFatalException("Program has been terminated");
        }

        /// <summary>
        /// Describes the backup as type, name, GUID and ID, checking a full dump first, then
        /// resellers, clients and domains. Exactly one selected object gives that object's type and
        /// identity. Several objects, or a full dump, give "server" with the admin GUID. If nothing
        /// is selected, all four fields are empty strings.
        /// </summary>
        public Tuple<string, string, string, string> GetMainDumpInfo()
        {
            string type = "";
            string name = "";
            string objGuid = "";
            string objId = "";

            if (Params.DumpAll)
            {
                type = "server";
            }
            else if (Params.Resellers != null && Params.Resellers.Count > 0)
            {
                if (Params.Resellers.Count == 1)
                {
                    type = "reseller";
                    name = Params.Resellers[0];
                    objGuid = GetResellerGuid(name);
                    objId = PsaStructure.GetAccountId(name);
                }
                else
                {
                    type = "server";
                }
            }
            else if (Params.Clients != null && Params.Clients.Count > 0)
            {
                if (Params.Clients.Count == 1)
                {
                    type = "client";
                    name = Params.Clients[0];
                    objGuid = GetClientGuid(name);
                    objId = PsaStructure.GetAccountId(name);
                }
                else
                {
                    type = "server";
                }
            }
            else if (Params.Domains != null && Params.Domains.Count > 0)
            {
                if (Params.Domains.Count == 1)
                {
                    type = "domain";
                    name = GetDomainAscName(Params.Domains[0]);
                    objGuid = GetDomainGuid(Params.Domains[0]);
                    // The domain ID is looked up by the ASCII name computed just above, while the
                    // GUID lookup uses the name as selected.
                    objId = PsaStructure.GetDomainId(name);
                }
                else
                {
                    type = "server";
                }
            }

            // Every "server" result carries the admin GUID, whichever branch produced it.
            if (type == "server")
            {
                objGuid = PsaStructure.GetAdminGuid();
            }

            return Tuple.Create<string, string, string, string>(type, name, objGuid, objId);
        }
    }
}
