/*
 * Builds the server-wide part of a backup by filling one Server object and its owning Admin.
 * dump() runs doServerDump, which first calls fillServerParams to load key/value settings into
 * serverParams and m_smbSettings. It then fills the schema section by section: system IPs,
 * database servers, templates, certificates, keys, mail, DNS, FTP, interface preferences,
 * notifications, users, roles, file sharing, misc and customization. Most sections only read
 * serverParams, so fillServerParams must run before them. Many section builders catch their own
 * exceptions and log a warning, so a failed section does not stop the others.
 * dumpDomainsRequiredData is a separate entry point that appends packages, certificates and their
 * IPs needed by domains that were already dumped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using psadumpschema;
using psadumpschema.Types;
using Types = psadumpschema.Types;
using psa9dumpagent.Dumpers;
using psadumpagent;
using static psadumpagent.DumpEnv;

namespace psa9dumpagent
{

    /// <summary>
    /// The Owner handed to the base class is read back through the Admin property by casting. The
    /// constructor's owner parameter is typed Admin, so that cast holds for objects built through
    /// it.
    /// </summary>
    class ServerDumpObject : PSADumpObject
    {
        /// <summary>
        /// Key looked up in cl_param for the administrator's client id by getPpbConnection.
        /// </summary>
        private const string PARAM_PPB_URL = "ppb-url";

        /// <summary>
        /// Merged settings map built by fillServerParams. Misc settings go in first, then node
        /// configuration rows overwrite any key with the same name. Every MISC_* lookup in this
        /// class reads this map, and a missing key usually leaves the matching schema field unset.
        /// </summary>
        Dictionary<string, string> serverParams = new Dictionary<string, string>();
        /// <summary>
        /// All name/value rows of smb_settings. Within this class only dumpUpdateSettings reads it,
        /// for the automatic updates flag.
        /// </summary>
        Dictionary<string, string> m_smbSettings = new Dictionary<string, string>();

        // misc. paramaters in `misc` table
        public const string MISC_FULLHOSTNAME = "FullHostName";
        /// <summary>
        /// This id and the next one are passed to getDbServers. A key that is absent is simply left
        /// out of the request.
        /// </summary>
        public const string MISC_DEFMSSQL_ID = "default_server_mssql";
        public const string MISC_DEFMYSQL_ID = "default_server_mysql";
        /// <summary>
        /// Matches the literal name written into serverParams by the second half of the node query
        /// in fillServerParams.
        /// </summary>
        private const string MISC_IIS_APP_POOL_MODE = "iis_app_pool_mode";

        /// <summary>
        /// Parsed into messageSubmission with false as the second constructor argument, as most
        /// mail flags in dumpMailSettings are.
        /// </summary>
        private const string MISC_MESSAGE_SUBMISSION = "message_submission";
        private const string MISC_USE_VOCABULARY = "use_vocabulary";
        private const string MISC_DOMAIN_KEYS_SIGN = "domain_keys_sign";
        /// <summary>
        /// When present, this creates the rbl element; its server list comes from the next key.
        /// </summary>
        private const string MISC_RBL = "rbl";
        private const string MISC_RBL_SERVER = "rbl_server";
        /// <summary>
        /// Parsed into a relay entity case-insensitively. When the key is absent, dumpMailSettings
        /// assumes relay enabled.
        /// </summary>
        private const string MISC_RELAY = "relay";
        /// <summary>
        /// Stored as an integer that means disabled. dumpMailSettings inverts it, so 0 or an
        /// unparsable value yields popAuth true.
        /// </summary>
        private const string MISC_DIS_POP_AUTH = "disable_pop_auth";
        /// <summary>
        /// Inverted the same way as the POP flag, into smtpAuth.
        /// </summary>
        private const string MISC_DIS_SMTP_AUTH = "disable_smtp_auth";
        /// <summary>
        /// Copied only when popAuth ends up true, so it depends on the disable_pop_auth handling
        /// running first.
        /// </summary>
        private const string MISC_POPLOCK_TIME = "poplock_time";

        /// <summary>
        /// Expected values are local, on and off. Anything else, or a missing key, becomes deny in
        /// dumpDnsSettings.
        /// </summary>
        private const string MISC_DNS_RECURSION = "dns_recursion";

        /// <summary>
        /// Parsed case-insensitively into the zone's serial format.
        /// </summary>
        private const string MISC_SOA_SERIAL_FORMAT = "soa_serial_format";

        /// <summary>
        /// Names the certificate repository that dumpCertificates reads. Without this key, no
        /// server certificates are dumped from a repository.
        /// </summary>
        private const string MISC_CERT_REP_ID = "cert_rep_id";
        /// <summary>
        /// When present, this narrows the repository request to this single certificate id.
        /// </summary>
        private const string MISC_DEF_CERT_ID = "default_certificate_id";

        /// <summary>
        /// Copied verbatim. If the key is absent, dumpFtpSettings returns null and ftpSettings
        /// stays unset.
        /// </summary>
        private const string MISC_PASSIVE_FTP_PORT_RANGE = "passive_ftp_port_range";

        private const string MISC_FORBIRD_CREATE_DNS_SUBZONES = "forbid_create_dns_subzone";
        private const string MISC_FORCE_DB_USER_PREFIX = "force_db_user_prefix";
        /// <summary>
        /// Copied as a string without parsing.
        /// </summary>
        private const string MISC_DB_USER_LEN = "db_user_length";
        private const string MISC_HIDE_ADVERT = "hide_top_advertisement";
        /// <summary>
        /// A value of 1 maps to incoming and 2 to outgoing. Any other value maps to bidirectional.
        /// </summary>
        private const string MISC_TRAFF_ACCOUNT = "traffic_accounting";
        private const string MISC_RESTART_INTERVAL = "restart_apache_interval";
        private const string MISC_STAT_TTL = "stat_ttl";
        /// <summary>
        /// Only the exact value byte selects plain size. Any other value selects size in MB.
        /// </summary>
        private const string MISC_SIZE_COUNT_TYPE = "size_count_type";
        /// <summary>
        /// This and the following include_* keys are compared case-insensitively with the text
        /// "True". For example, "true" adds an empty marker element, while "1" or "yes" leaves the
        /// marker absent.
        /// </summary>
        private const string MISC_INC_LOGS = "include_logs";
        private const string MISC_INC_DB = "include_databases";
        private const string MISC_INC_MBOX = "include_mailboxes";
        private const string MISC_INC_MAILLIST = "include_maillists";
        private const string MISC_INC_DOMAINDUMPS = "include_domaindumps";
        private const string MISC_INC_MSSQL_DB = "include_mssql_databases";
        private const string MISC_INC_MYSQL_DB = "include_mysql_databases";
        /// <summary>
        /// Copied into multipleSession with false as the second constructor argument.
        /// </summary>
        private const string MISC_MULTIPLY_LOGIN = "multiply_login";
        /// <summary>
        /// Holds the disabled sense, so dumpServerPreferences negates it into lockScreen.
        /// </summary>
        private const string MISC_DISABLE_LOCK_SCREEN = "disable_lock_screen";

        public const string MISC_SERVER_WIDE_ANTIVIRUS = "server_wide_antivirus";
        public const string MISC_USER_ANTIVIR_IN = "user_antivirus_incoming";
        public const string MISC_USER_ANTIVIR_OUT = "user_antivirus_outgoing";

        /// <summary>
        /// This group of admin_* keys is turned into contact entries by addPinfo. A missing or
        /// empty value produces no entry.
        /// </summary>
        private const string MISC_ADMIN_PCODE = "admin_pcode";
        private const string MISC_ADMIN_CNAME = "admin_cname";
        private const string MISC_ADMIN_PNAME = "admin_pname";
        private const string MISC_ADMIN_ADDRESS = "admin_address";
        private const string MISC_ADMIN_CITY = "admin_city";
        private const string MISC_ADMIN_COUNTRY = "admin_country";
        private const string MISC_ADMIN_EMAIL = "admin_email";
        private const string MISC_ADMIN_FAX = "admin_fax";
        private const string MISC_ADMIN_LOCALE = "admin_locale";
        private const string MISC_ADMIN_PHONE = "admin_phone";
        private const string MISC_ADMIN_STATE = "admin_state";

        /// <summary>
        /// Copied as a string into Admin.maxButtonLength.
        /// </summary>
        private const string MISC_MAX_BUTTON_LEN = "max_button_length";
        private const string MISC_SEND_ANNOUNCE = "send_announce";

        /// <summary>
        /// Copied verbatim into the server preferences.
        /// </summary>
        private const string MISC_APSCATALOG_URL = "apscatalog_url";
        /// <summary>
        /// Each SOA value below has a companion unit key. When the unit is missing, dumpDnsSettings
        /// passes "1".
        /// </summary>
        private const string MISC_SOA_RETRY_UNIT = "soa_retry_unit";
        private const string MISC_SOA_RETRY = "soa_retry";
        private const string MISC_SOA_REFRESH_UNIT = "soa_refresh_unit";
        private const string MISC_SOA_REFRESH = "soa_refresh";
        private const string MISC_SOA_MINIMUM_UNIT = "soa_minimum_unit";
        private const string MISC_SOA_MINIMUM = "soa_minimum";
        private const string MISC_SOA_EXPIRE_UNIT = "soa_expire_unit";
        private const string MISC_SOA_EXPIRE = "soa_expire";
        private const string MISC_SOA_TTL_UNIT = "soa_ttl_unit";
        private const string MISC_SOA_TTL = "soa_ttl";

        /// <summary>
        /// These three keys fill BackupSettings. The process count is copied as text and the other
        /// two become booleans.
        /// </summary>
        private const string MISC_BU_NICE = "bu_nice";
        private const string MISC_BU_NOZIP = "bu_nozip";
        private const string MISC_MAX_BU_PROC_NUMBER = "max_bu_proc_number";

        /// <summary>
        /// Each visibility key stores whether controls are shown. dumpControlsVisibility negates
        /// the parsed value into the matching hide field.
        /// </summary>
        private const string MISC_VISIBILITY_DOMAIN_REGISTRATION_BUTTONS = "domain_registration";
        private const string MISC_VISIBILITY_CERTIFICATE_PURCHASING_BUTTONS = "cert_purchasing";
        private const string MISC_VISIBILITY_EXTRA_SERVICES_BUTTONS = "extras";
        private const string MISC_VISIBILITY_MAIL_BOUNCING_CONTROLS = "mail_bounce";

        private const string MISC_ACTION_LOG_ROTATION_NUM_PERIODS = "actionlog_rot_num_periods";
        private const string MISC_ACTION_LOG_ROTATION_NUM_RECORDS = "actionlog_rot_num_records";
        private const string MISC_ACTION_LOG_ROTATION_PERIOD = "actionlog_rot_period";
        private const string MISC_ACTION_LOG_ROTATION_TYPE = "actionlog_rot_type";

        /// <summary>
        /// Assigned once by the constructor. Every section writes into this same instance.
        /// </summary>
        Server m_server;
        private Server Server { get { return m_server; } }

        /// <summary>
        /// Cast of the base Owner. It is used for preferences, permissions, templates and as the
        /// content owner of most files.
        /// </summary>
        private Admin Admin { get { return (Admin)Owner; } }

        /// <summary>
        /// Template id used for the administrator's ODBC DSN, account skeleton directory and custom
        /// buttons.
        /// </summary>
        private const string c_adminVHostTemplateId = "0";

        /// <summary>
        /// Read by isPowerUserMode, which compares it case-insensitively with "True".
        /// </summary>
        public const string MISC_POWER_USER_PANEL = "power_user_panel";
        internal const string MISC_BUSINESS_MODEL_UPGRADED = "buisiness_model_upgraded";
        
        /// <summary>
        /// These URL keys are copied verbatim into ControlsVisibility when present.
        /// </summary>
        private const string MISC_VISIBILITY_DOMAIN_REGISTRATION_URL = "domain_registration_url";
        private const string MISC_VISIBILITY_DOMAIN_MANAGEMENT_URL = "domain_management_url";
        private const string MISC_VISIBILITY_CERT_PURCHASING_URL = "cert_purchasing_url";
        private const string MISC_VISIBILITY_MPC_PORTAL_URL = "mpc_portal_url";
        /// <summary>
        /// Used both as the subfolder under the vhost directory and as the content name for
        /// file-sharing data.
        /// </summary>
        private const string c_fileSharingDomainName = "fs";

        // misc
        private const string MISC_INC_ADMINDUMPS = "include_admindumps";
        /// <summary>
        /// The three panel keys below are compared with the exact lowercase text "true" in
        /// dumpInterfacePreferences.
        /// </summary>
        private const string MISC_CLASSIC_PANEL = "classic_panel";
        private const string MISC_SIMPLE_PANEL = "simple_panel";
        private const string MISC_SIMPLE_PANEL_LOCK = "simple_panel_lock";
        /// <summary>
        /// When both preview-zone keys exist, the external name wins because dumpTechnicalDomain
        /// assigns it last.
        /// </summary>
        private const string MISC_PREVIEW_ZONE_DOMAIN_ID = "preview_zone_domain_id";
        private const string MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME = "preview_zone_external_domain_name";

        /// <summary>
        /// Read from m_smbSettings, not from serverParams.
        /// </summary>
        private const string MISC_AUTOMATIC_UPDATES = "automaticUpdates";

        private const string MISC_AUTOUPGRADE_TO_STABLE = "autoupgrade_to_stable";
        /// <summary>
        /// When missing, dumpUpdateSettings uses the branch name "release".
        /// </summary>
        private const string MISC_AUTOUPGRADE_BRANCH = "autoupgrade_branch";

        /// <summary>
        /// Read with bool.TryParse, so an unparsable value gives false.
        /// </summary>
        private const string MISC_SUBDOMAIN_OWN_ZONES = "subdomain_own_zones";

        /// <summary>
        /// When present, the value is handed to ThemeSkinDumper together with the Server.
        /// </summary>
        private const string MISC_THEME_SKIN = "theme_skin";
        
        /// <summary>
        /// Parsed into disableMailUi with the single-argument CBoolean constructor.
        /// </summary>
        private const string MISC_DISABLE_MAIL_UI = "disable_mail_ui";

        public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server)
            : base(dumpAgent, owner)
        {
            // Later methods assume this object is not null, since nearly every step dereferences
            // Server.
            m_server = server;
        }

        /// <summary>
        /// Takes domains that were already dumped and appends what they depend on to the server.
        /// Packages go first, then certificates. Both steps add to existing server lists instead of
        /// replacing them.
        /// </summary>
        public void dumpDomainsRequiredData(IList<Domain> dumpedDomains)
        {
            dumpDomainsRequiredSappPackages(dumpedDomains);
            dumpDomainsRequiredCertificates(dumpedDomains);
        }

        /// <summary>
        /// Dumps the certificates required by the server.
        /// </summary>
        /// <param name="dumpedDomains">The dumped domains.</param>
        private void dumpDomainsRequiredCertificates(IList<Domain> dumpedDomains)
        {
            // Keyed by certificate id, so a certificate used by several domains is dumped once.
            // The keys later select which system IPs to append.
            var certificateIdsToDump = new Dictionary<string, Certificate>();
            foreach (var domain in dumpedDomains)
            {
                DumpEnv.addDebug("Getting certificates are needed by domain " + domain.name);
                // Prefers the domain's own hosting data and falls back to the hosting data reached
                // through the Site cast.
                var phosting = domain.phosting ?? ((Site)domain).phosting;

                // Only domains with hosting and HTTPS switched on contribute certificates.
                if (phosting != null && phosting.https.Value)
                {
                    // Ids of certificates the domain already carries are collected so they are not
                    // added again at server level.
                    var domainCertificates = domain.certificates;
                    var domainCertificatesIds = new List<string>();
                    if (domainCertificates != null)
                    foreach (var certificate in domainCertificates)
                    {
                        domainCertificatesIds.Add(certificate.id);
                    }
                    // These are the certificates bound to the IP addresses of the domain's web
                    // service.
                    var allDomainCerts = getDomainDefaultCertsIds(domain.id);
                    foreach (var certId in allDomainCerts)
                    {
                        // Example: domains A and B share an IP whose certificate is 7, and neither
                        // carries it. A dumps 7, and B skips it through the ContainsKey check.
                        if (!domainCertificatesIds.Contains(certId) && !certificateIdsToDump.ContainsKey(certId))
                        {
                            var dumpedCert = dumpCertificate(certId);
                            // A null result is not recorded, so a later domain that needs the same
                            // id will try to dump it again.
                            if (dumpedCert != null)
                            {
                                certificateIdsToDump[certId] = dumpedCert;
                            }
                        }
                    }
                }
            }
            // Server is touched only when at least one certificate was added. Containers are
            // created lazily because this can run on a Server whose lists are still null.
            if (certificateIdsToDump.Count > 0)
            {
                if (Server.certificates == null)
                {
                    Server.certificates = new ServerCertificates();
                }
                if (Server.certificates.certificate == null)
                {
                    Server.certificates.certificate = new List<Certificate>();
                }
                Server.certificates.certificate.AddRange(certificateIdsToDump.Values);
                if (Server.properties == null)
                {
                    Server.properties = new ServerProperties();
                }
                if (Server.properties.systemIp == null)
                {
                    Server.properties.systemIp = new List<SystemIp>();
                }
                // No id map is needed here. Passing the collected certificate ids limits the IP
                // query to addresses bound to those certificates.
                Server.properties.systemIp.AddRange(dumpSystemIp(null, new List<string>(certificateIdsToDump.Keys)));
            }
        }

        /// <summary>
        /// Returns one id per matching IP row, so the same certificate id can appear more than
        /// once. The caller removes duplicates.
        /// </summary>
        private List<string> getDomainDefaultCertsIds(string id)
        {
            var result = new List<string>();
            // Chain: the domain's web service leads to its IP collection, then to each IP in it,
            // then to that IP's SSL certificate.
            using (var rs = Db.query(@"SELECT c.id FROM DomainServices ds, IpAddressesCollections coll, IP_Addresses ip, certificates c WHERE c.id = ip.ssl_certificate_id AND ds.dom_id = ? AND ds.type = 'web' AND ds.ipCollectionId = coll.ipCollectionId AND coll.ipAddressId = ip.id", id))
            {
                while (rs.next())
                {
                    result.Add(rs["id"]);
                }
            }
            return result;
        }

        /// <summary>
        /// Dumps the SAPP packages which are required by the domains being dumped.
        /// </summary>
        /// <param name="dumpedDomains">The dumped domains.</param>
        private void dumpDomainsRequiredSappPackages(IList<Domain> dumpedDomains)
        {
            // The factory returns a dumper bound to this Server and Admin, and that dumper writes
            // the package list into the Server.
            ApsPackagesDumper apsPackagesDumper = DumpAgent.DumpersFactory.ApsPackagesDumper(Server, Admin);
            apsPackagesDumper.addDomainsRequiredSappPackagesToServer(dumpedDomains);
        }


        /// <summary>
        /// Collects one package entry per distinct name-version-release found in installed
        /// applications across all given domains. Each domain is read through its Site cast.
        /// </summary>
        private List<SAppPackage> getPackagesForBackedUpSiteAppInstances(IList<Domain> dumpedDomains)
        {
            // Keyed by the composite package id built in getPackagesFromSiteAppInstances, which
            // merges duplicates across domains.
            Dictionary<string, SAppPackage> packages = new Dictionary<string, SAppPackage>();
            foreach (Domain domain in dumpedDomains)
            {
                DumpEnv.addDebug("Getting packages are needed by domain " + domain.name);
                Phosting phosting = ((Site)domain).phosting;
                if (phosting != null)
                {
                    getPackagesFromSiteAppInstances(packages, phosting.sappInstalled);
                }
            }
            return new List<SAppPackage>(packages.Values);
        }

		/// <summary>
		/// Adds packages to the shared dictionary passed in by the caller. A null application list
		/// adds nothing.
		/// </summary>
		private void getPackagesFromSiteAppInstances(Dictionary<string, SAppPackage> packages, List<SappInstalled> applications)
		{
			if (applications == null)
				return;
			foreach (SappInstalled siteApplication in applications)
			{
				// WA: SappInstaller sometimes can't resolve sapp-package
				if (siteApplication == null || siteApplication.sappSpec == null)
				{
					// The prefix is used only for the debug message. It falls back to an empty
					// string when any link in the chain is null.
					string sappPrefix = (siteApplication != null && siteApplication.sappInstalldir != null &&
						siteApplication.sappInstalldir.sappPrefix != null) ? siteApplication.sappInstalldir.sappPrefix : "";
					// Applications without a package spec are skipped after logging and do not
					// stop the loop.
					DumpEnv.addDebug("No sapp-spec for Site Application with prefix '" + sappPrefix + "'");
					continue;
				}

				// Example: name app, version 2.1 and release 3 give the key "app-2.1-3". Two
				// installs with that triple share one package entry.
				string packageId = string.Format("{0}-{1}-{2}", siteApplication.sappSpec.sappName, siteApplication.sappSpec.sappVersion, siteApplication.sappSpec.sappRelease);
				DumpEnv.addDebug("Check package " + packageId);
				if (!packages.ContainsKey(packageId))
				{
					// Only the three identifying fields are copied onto the new package.
					SAppPackage package = new SAppPackage();
					package.sappName = siteApplication.sappSpec.sappName;
					package.sappVersion = siteApplication.sappSpec.sappVersion;
					package.sappRelease = siteApplication.sappSpec.sappRelease;
					packages.Add(packageId, package);
				}
			}
		}

        /// <summary>
        /// Wraps doServerDump in start and finish debug messages. Exceptions that doServerDump does
        /// not catch leave this method, and the finish message is then not logged.
        /// </summary>
        public override void dump()
        {
            DumpEnv.addDebug("Server settings dump started");
            doServerDump();
            DumpEnv.addDebug("Server settings dump finished");
        }

        /// <summary>
        /// Order matters here. Misc settings are copied first, so node configuration rows with the
        /// same name overwrite them. smb_settings go into their own map and never mix with
        /// serverParams.
        /// </summary>
        private void fillServerParams()
        {
            // miscellanous settings
            foreach (KeyValuePair<string, string> kv in DumpAgent.DumpersFactory.ServerSettingsDumper.MiscSettings)
            {
                serverParams[kv.Key] = kv.Value;
            }
            // get params from serviceNodeConfiguration
            string nodeQuery = @"SELECT name, value FROM ServiceNodeConfiguration AS c LEFT JOIN ServiceNodes AS n ON c.serviceNodeId = n.id WHERE n.ipAddress = 'local' AND section = 'mailServer'";
            // The second SELECT yields one row with a fixed name and the app pool mode as its
            // value. This lets the same name/value loop store it.
            nodeQuery += @"UNION ALL SELECT 'iis_app_pool_mode', mode FROM IisAppPoolsPolicy AS p LEFT JOIN ServiceNodes AS n ON p.serviceNodeId = n.id WHERE n.ipAddress = 'local'";
            using(PSASQLRecordSet rs = Db.query(nodeQuery))
            {
                while (rs.next())
                {
                    // Columns are read by position, 0 for name and 1 for value. A later row with a
                    // repeated name replaces the earlier value.
                    serverParams[rs[0]] = rs[1];
                }
            }

            // Parms in smb_settings
            using (PSASQLRecordSet rs = Db.query("SELECT `name`, `value` FROM smb_settings"))
            {
                while (rs.next())
                {
                    // Later rows with the same name overwrite earlier ones.
                    m_smbSettings[rs["name"]] = rs["value"];
                }
            }
        }

        //doServerDump(Psa9DumpAgent uses the schema to construct a server)
        private void doServerDump()
        {
            // Must come first, because every following section reads serverParams or
            // m_smbSettings.
            fillServerParams();

            // Replaces any existing properties object. System IPs are filled first, and ipIds
            // receives each dumped IP's row id mapped to its address.
            Server.properties = new ServerProperties();
            Dictionary<string, string> ipIds = new Dictionary<string, string>();
            Server.properties.systemIp = dumpSystemIp(ipIds);

            // Created if missing, because pinfo, maxButtonLength and, later, descriptions are
            // written into it.
            if (Admin.preferences == null)
                Admin.preferences = new AdminPreferences();

            // hostname
            if (serverParams.ContainsKey(MISC_FULLHOSTNAME))
            {
                Server.properties.hostname = serverParams[MISC_FULLHOSTNAME];
            }

            // Holds up to two ids. The dbServers element is created only when getDbServers returns
            // at least one server.
            List<string> dbserverIds = new List<string>();
            if (serverParams.ContainsKey(MISC_DEFMSSQL_ID))
                dbserverIds.Add(serverParams[MISC_DEFMSSQL_ID]);
            if (serverParams.ContainsKey(MISC_DEFMYSQL_ID))
                dbserverIds.Add(serverParams[MISC_DEFMYSQL_ID]);
            List<DbServer> dbs = getDbServers(dbserverIds);
            if (dbs.Count > 0)
            {
                Server.dbServers = new DbServers();
                Server.dbServers.dbServer = dbs;
            }
            // The DSN list is read for the administrator's template id, not for a domain.
            Server.odbcDsn = getOdbsDSN(c_adminVHostTemplateId);

            // pinfo
            List<PInfo> pinfos = new List<PInfo>();
            // Each call adds an entry only when its key exists with a non-empty value, so the list
            // can be shorter than the eleven calls.
            addPinfo(pinfos, PInfoName.address, MISC_ADMIN_ADDRESS);
            addPinfo(pinfos, PInfoName.city, MISC_ADMIN_CITY);
            addPinfo(pinfos, PInfoName.company_name, MISC_ADMIN_CNAME);
            addPinfo(pinfos, PInfoName.country, MISC_ADMIN_COUNTRY);
            addPinfo(pinfos, PInfoName.email, MISC_ADMIN_EMAIL);
            addPinfo(pinfos, PInfoName.fax, MISC_ADMIN_FAX);
            addPinfo(pinfos, PInfoName.locale, MISC_ADMIN_LOCALE);
            addPinfo(pinfos, PInfoName.person_name, MISC_ADMIN_PNAME);
            addPinfo(pinfos, PInfoName.phone, MISC_ADMIN_PHONE);
            addPinfo(pinfos, PInfoName.state, MISC_ADMIN_STATE);

            // The postal code key maps to the zip entry.
            addPinfo(pinfos, PInfoName.zip, MISC_ADMIN_PCODE);

            // Replaces any contact list already on the preferences.
            Admin.preferences.pinfo = pinfos;

            if (serverParams.ContainsKey(MISC_MAX_BUTTON_LEN))
            {
                Admin.maxButtonLength = serverParams[MISC_MAX_BUTTON_LEN];
            }
            // The raw value is parsed with true as the second constructor argument.
            if (serverParams.ContainsKey(MISC_SEND_ANNOUNCE))
            {
                Admin.sendAnnounce = new psadumpschema.Types.CBoolean(serverParams[MISC_SEND_ANNOUNCE], true);
            }
            DumpEnv.addDebug("Dump server account templates");
            // Domain, client and reseller templates are all read for the administrator's id.
            Server.accountTemplates = new AccountTemplates();
            Server.accountTemplates.domainTemplate = DumpAgent.DumpersFactory.TemplateDumper.getDomainTemplates(Admin.id);
            Server.accountTemplates.clientTemplate = DumpAgent.DumpersFactory.TemplateDumper.getClientTemplates(Admin.id);
            Server.accountTemplates.resellerTemplate = DumpAgent.DumpersFactory.TemplateDumper.getResellerTemplates(Admin.id);
            // certificates
            List<Certificate> certs = dumpCertificates();
            if (certs.Count > 0)
            {
                Server.certificates = new ServerCertificates();
                Server.certificates.certificate = certs;
            }

            // keys
            Server.keys = dumpKeys();

            // mail settings
            Server.mailSettings = dumpMailSettings();

            // dnsSettings
            Server.dnsSettings = dumpDnsSettings();

            // ftpSettings
            Server.ftpSettings = dumpFtpSettings();

            // Explicitly set to an empty embedded value rather than left null.
            Server.iisAppPoolSettings = new EmbeddedValue<IisAppPoolGlobalSettings>(null);

            // skel content
            if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyMail && Directory.Exists(DumpEnv.GetAccountSkeletonDir(c_adminVHostTemplateId)))
            {
                // The directory is stored under the name skel with Admin as content owner.
                addDirectoryToContent(Server, CidType.serverSkel, DumpEnv.GetAccountSkeletonDir(c_adminVHostTemplateId), Admin, "skel");
            }

            // ASP.NET necessary global configuration data
            this.dumpAspNetServerWideConfiguration();

            // Reads serverParams for the panel mode flags and adds custom buttons, skins and
            // controls visibility.
            dumpInterfacePreferences();

            // A second dumper instance is created from the factory for the application vault,
            // separate from the one in dumpDomainsRequiredSappPackages.
            Server.applicationVault = DumpAgent.DumpersFactory.ApsPackagesDumper(Server, Admin).dumpApplicationVault();

            // backup settings
            Server.backupSettings = dumpBackupSettings();

            //server preferences
            Server.serverPreferences = dumpServerPreferences();

            // virus filter
            Server.virusfilter = DumpAgent.DumpersFactory.VirusFilterDumper.ServerFilter;

            // spamassassin
            Server.spamassassin = getSpamassassinSettings(string.Empty);

            // Dump the administrator access restrictions from cp_access.
            this.dumpAdminAccessRestrictions();

            // notifications
            dumpNotifications();

            // Dump the panel certificate
            dumpPanelCertificate();

            // Dump the users
            dumpUsers(Admin, Admin.Name);

            // Dump the roles
            dumpRoles(Admin, Admin.Name);

            // Dump the external_id
            dumpExternalId();

            // Dump drilldowns
            dumpDrilldowns();

            // Writes into serverPreferences, which dumpServerPreferences created above. The access
            // restrictions step also depends on that earlier call. Power-user mode gives
            // power_user, and every other case gives service_provider.
            Server.serverPreferences.panelMode = new PanelModeTypeEntity(isPowerUserMode() ? PanelModeType.power_user : PanelModeType.service_provider);

            // Adds the site isolation file only when it exists.
            dumpSiteIsolation();

            // Dump Site Builder
            try
            {
                new SiteBuilderDumpObject(DumpAgent, Server).dump();
            }
            catch (Exception e)
            {
                DumpEnv.addWarning("Unable to backup server Site Builder content", e.Message);
            }

            // getPpbConnection throws ArgumentException before its own try block when Admin.id is
            // null or empty, and that exception leaves doServerDump.
            Server.properties.ppbConnection = this.getPpbConnection(Admin.id);
            PlanItemsDumper planItemsDumper = DumpAgent.DumpersFactory.PlanItemsDumper;
            // Plan items are placed next to the account templates created earlier in this method.
            Server.accountTemplates.planItem = planItemsDumper.getPlanItems(this.Owner);

            // Theme skin content is dumped only when the misc key is present.
            if (serverParams.ContainsKey(MISC_THEME_SKIN))
            {
                ThemeSkinDumper themeSkinDumper = new ThemeSkinDumper(DumpAgent);
                themeSkinDumper.dumpThemeSkin(serverParams[MISC_THEME_SKIN], Server);
            }

            // File-sharing settings are always attempted. Data and links are dumped only for full
            // backups.
            this.dumpFileSharing();

            this.dumpAdminPermissions();

            // Copies the whole misc settings table as generic name/value parameters.
            dumpMisc();

            dumpCustomization();

            // Handles data common to backup objects for the server type. This class's embedData
            // override adds administrator data on top of the base behaviour.
            getAndEmbedData(this.Server, CommonEnv.BackupObjectType.server, null, null);
            dumpExtensions(this.Server);
            dumpRestrictedDomains();
            dumpDescriptions();

            // Replaces Admin.properties with a fresh object holding only the administrator's
            // client parameters.
            Admin.properties = new AdminProperties();
            Admin.properties.clParams = DumpAgent.DumpersFactory.ClientDumper.dumpClientParams(DumpAgent.DumpersFactory.ClientDumper.getClientParams(Admin.id));

            // mod_security
            string baseDir;
            List<string> ruleSets;
            // Either output can come back null or empty, for example when the management utility
            // is absent.
            getModSecurityDirs(out baseDir, out ruleSets);
            // Content is added only when the base directory exists and at least one rule set was
            // listed. The rule set names are passed along with the directory.
            if (!string.IsNullOrWhiteSpace(baseDir) && Directory.Exists(baseDir) && ruleSets != null && ruleSets.Count > 0)
            {
                m_contentBuilder.AddDirectoryToContent(Server, CidType.modsecurityData, baseDir, Server, "modsecurity", ruleSets.ToArray(), null);
            }
        }

        /// <summary>
        /// Builds interface preferences from custom buttons, skins, controls visibility and the
        /// panel-mode flags in serverParams.
        /// </summary>
        private void dumpInterfacePreferences()
        {
            Server.interfacePreferences = new InterfacePreferences();

            // Custom buttons
            // Custom Buttons of level 'service_node' are replaced by level 'admin'
            Server.interfacePreferences.customButton = DumpAgent.DumpersFactory.CustomButtonDumper.getCustomButtonsByOwner(
				Admin, CustomButtonLevel.admin, c_adminVHostTemplateId, null);

            // Dumps skins with Admin as the content owner.
            Server.interfacePreferences.skin = dumpSkins(Admin);

            Server.interfacePreferences.controlsVisibility = dumpControlsVisibility();

            // Stays null when power-user mode has neither simple flag set.
            UiModeEntity uiType = null;

            // Power-user mode: a lock of "true" gives simple; otherwise a simple_panel of "true"
            // gives medium; otherwise uiType stays null.
            if (isPowerUserMode())
            {
                if (serverParams.ContainsKey(MISC_SIMPLE_PANEL_LOCK) &&
                    serverParams[MISC_SIMPLE_PANEL_LOCK] == "true")
                {
                    uiType = new UiModeEntity(UiModeType.simple); // lock=true, simple=true
                }
                else if (serverParams.ContainsKey(MISC_SIMPLE_PANEL) &&
                    serverParams[MISC_SIMPLE_PANEL] == "true")
                {
                    uiType = new UiModeEntity(UiModeType.medium); // lock=false, simple=true
                }
            }
            else if (serverParams.ContainsKey(MISC_CLASSIC_PANEL) &&
                serverParams[MISC_CLASSIC_PANEL] == "true")
            {
                uiType = new UiModeEntity(UiModeType.basic);
            }
            else
            {
                uiType = new UiModeEntity(UiModeType.advanced);
            }

            // Only the power-user result survives past the next step. Outside power-user mode,
            // uiMode ends as basic whatever the classic flag held.
            Server.interfacePreferences.uiMode = uiType;

            // this settings doesn't matter in Power User mode, expcept aboved cases
            if (!isPowerUserMode())
            {
                Server.interfacePreferences.uiMode = new UiModeEntity(UiModeType.basic);
            }
        }

        /// <summary>
        /// Reads the smb_settings rows whose names start with fs as typed file-sharing settings.
        /// Any exception while reading or converting a row abandons the whole section with a
        /// warning and leaves fileSharingServerSettings unset.
        /// </summary>
        private void dumpServerFileSharingSettings()
        {
            DumpEnv.addDebug("Dump server file sharing settings");
            try
            {
                List<FileSharingSetting> settings = new List<FileSharingSetting>();
                using (PSASQLRecordSet rs = Db.query(@"SELECT name, value FROM smb_settings WHERE name LIKE 'fs%'"))
                    while (rs.next())
                    {
                        FileSharingSetting setting = new FileSharingSetting();
                        // The name column is converted to a FileSharingSettingType value.
                        setting.name = rs.getEnum<FileSharingSettingType>("name");
                        setting.value = rs["value"];
                        settings.Add(setting);
                    }

                Server.fileSharingServerSettings = new FileSharingServerSettings();
                Server.fileSharingServerSettings.fileSharingServerSetting = settings;
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup FileSharing server settings", ex.Message);
            }
        }

        /// <summary>
        /// Copies every stored link record. Any failure, including a non-numeric expiration, drops
        /// the whole list and leaves fileSharingUnlistedFiles unset.
        /// </summary>
        private void dumpServerFileSharingUnlistedFiles()
        {
            DumpEnv.addDebug("Dump links to shared files");
            try
            {
                List<FileSharingUnlistedFile> files = new List<FileSharingUnlistedFile>();
                using (PSASQLRecordSet rs = Db.query(@"SELECT * FROM smb_fileSharingUnlistedFiles"))
                    while (rs.next())
                    {
                        FileSharingUnlistedFile file = new FileSharingUnlistedFile();
                        file.creationDate = rs["creationDate"];
                        file.salt = rs["salt"];
                        file.name = rs["name"];
                        file.path = rs["path"];
                        // int.Parse throws on empty or non-numeric text, which ends the loop in
                        // the catch below.
                        file.expiration = int.Parse(rs["expiration"]);
                        files.Add(file);
                    }

                Server.fileSharingUnlistedFiles = files;
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup links to shared files", ex.Message);
            }
        }

        /// <summary>
        /// Performs ASP.NET server global (machine.config) configuration backup.
        /// </summary>
        private void dumpAspNetServerWideConfiguration()
        {
            // Limited backups (configuration only, database only or mail only) skip this section
            // entirely.
            if (DumpEnv.ConfigurationOnly || DumpEnv.OnlyDatabase || DumpEnv.OnlyMail)
            {
                // no need to dump ASP.NET global configuration in case of limited backup
                return;
            }

            // Works in a temporary directory that holds one file per installed component, named
            // after the component. The directory is deleted in the finally block whatever happens.
            string dumpDir = CommonEnv.GetTempDirName("sdo-danswc-dump");
            Directory.CreateDirectory(dumpDir);

            try
            {
                // Each component has its own try block, so a failure for one still lets the others
                // be written.
                foreach (string component in CommonEnv.SupportedAspNetComponents)
                {
                    DumpEnv.addDebug(string.Format("Start ASP.NET global config backup for component {0}", component));

                    try
                    {
                        string fullVersion = PsaFactory.Psafactory.psa.ComponentVersionInfo(component);
                        // An empty or null version string means the component is not installed,
                        // and it is skipped without a warning.
                        if (string.IsNullOrEmpty(fullVersion))
                        {
                            this.DumpEnv.addDebug(string.Format("Component {0} is not installed", component));
                            continue; // no such component installed
                        }

                        // The Version constructor throws on a malformed version string. That is
                        // caught below as a per-component warning.
                        String configuration = psadumpagent.DumpEnv.CommonDumpFunction.GetGlobalAspNetConfig(DumpEnv, new Version(fullVersion));

                        System.IO.File.WriteAllText(Path.Combine(dumpDir, component), configuration);
                    }
                    catch (Exception ex)
                    {
                        this.DumpEnv.addWarning("Unable to backup ASP.Net global configuration. " + ex.Message);
                        this.DumpEnv.addDebug(ex.ToString());
                    }
                }

                // The directory is added even when no component wrote a file into it.
                this.addDirectoryToContent(this.Server, CidType.aspnetData, dumpDir, this.Admin, "aspnet");
            }
            finally
            {
                try
                {
                    // A failure to delete the temporary directory is passed to ignoreException and
                    // does not affect the dump.
                    Directory.Delete(dumpDir, true);
                }
                catch (Exception ex2)
                {
                    this.DumpEnv.ignoreException(ex2);
                }
            }
        }

        // add pinfo    -------------------------------------------------------
        private void addPinfo(List<PInfo> pInfo, PInfoName name, string fieldName)
        {
            // Example: admin_city present with "Springfield" adds one city entry. Present but
            // empty, or absent, adds nothing.
            if (serverParams.ContainsKey(fieldName) && (!string.IsNullOrEmpty(serverParams[fieldName])))
            {
                PInfo element = new PInfo(serverParams[fieldName]);
                element.name = new PInfoNameEntity(name);
                pInfo.Add(element);
            }
        }

        private List<SystemIp> dumpSystemIp(Dictionary<string, string> ipIds)
        {
            // Dumps all IPs with an SSL certificate row, with no certificate filter.
            return dumpSystemIp(ipIds, null);
        }

        /// <summary>
        /// Reads IP rows joined to their certificate. When ipIds is not null, it also records row
        /// id to address for every IP attempted.
        /// </summary>
        private List<SystemIp> dumpSystemIp(Dictionary<string, string> ipIds, List<string> certIds)
        {
            DumpEnv.addDebug("Dump server ip settings");
            List<SystemIp> result = new List<SystemIp>();
            
            // The inner join with certificates means only IPs whose ssl_certificate_id matches a
            // certificate row are returned.
            string sqlQuery = "SELECT i.`id`, `ip_address`, `mask`,  `iface`, `ftps`, c.`pvt_key` FROM `IP_Addresses` i, `certificates` c WHERE c.`id` = i.`ssl_certificate_id`";
            if (certIds != null && certIds.Count > 0)
            {
                // One placeholder per id. For example, three ids give "IN (?, ?, ?)", and the ids
                // are bound in the same order by the query call below.
                sqlQuery += " AND i.`ssl_certificate_id` IN (" + string.Join(", ", certIds.ConvertAll(s => "?")) + ")";
            }
            // A null certIds binds no parameters and applies no filter. An empty non-null list
            // also adds no filter and binds an empty array.
            using (PSASQLRecordSet rs = Db.query(sqlQuery, certIds == null ? new string[0] : certIds.ToArray()))
            {
                while (rs.next())
                {
                    string ipaddress = rs["ip_address"];
                    try
                    {
                        // Dictionary.Add throws on a repeated id. That is caught below, so that IP
                        // is skipped with a warning.
                        if (ipIds != null) ipIds.Add(rs["id"], ipaddress);
                        SystemIp item = new SystemIp();
                        item.ip = new Ip();
                        // The IP type is looked up for the administrator's account, resolved from
                        // the admin id.
                        item.ip.ipType = IpTypeEntity.Parse(PsaStructure.GetAccountIpType(PsaStructure.GetAccountNameFromId(PsaStructure.GetAdminId()), ipaddress), true);
                        // IPAddress.Parse throws on malformed text. Such an IP is skipped with a
                        // warning instead of failing the list.
                        item.ip.ipAddress = new CIpAddress(System.Net.IPAddress.Parse(ipaddress));
                        item.ipInterface = rs["iface"];
                        item.ipNetmask = rs["mask"];
                        item.ftps = new CBoolean(rs["ftps"], false);
                        // The certificate is referenced by a hash of its URL-encoded private key.
                        // dumpMailSettings derives its certificate reference the same way.
                        item.certificate = CommonEnv.getStringHash(urlEncoded(rs["pvt_key"]));
                        result.Add(item);
                    }
                    catch (Exception e)
                    {
                        DumpEnv.addWarning(string.Format("Cannot dump server ip '{0}'", ipaddress), e.Message);
                    }
                }
            }
            return result;
        }
        // dumpKeys    ----------------------------------------------------------
        private List<Key> dumpKeys()
        {
            // Returns null, not an empty list, when the license is skipped or the key directory is
            // missing. An existing but empty directory gives an empty list.
            List<Key> result = new List<Key>();
            // Skipped for configuration-only and mail-only backups, and when the parameters say
            // not to dump the license.
            if (DumpEnv.ConfigurationOnly || !DumpEnv.Params.DumpLicense || DumpEnv.OnlyMail)
            {
                // skip license in limited backup
                return null;
            }

            if (!Directory.Exists(CommonEnv.KeyDirectory))
            {
                DumpEnv.addWarning("Key directory does not exist!", CommonEnv.KeyDirectory);
                return null;
            }

            // Every file in the key directory is treated as a key. A failure on one file warns and
            // moves on to the next.
            foreach (string filename in Directory.GetFiles(CommonEnv.KeyDirectory))
            {
                try
                {
                    Key item = new Key();
                    item.additional = new CBoolean(false);
                    item.instanceId = DumpEnv.getKeyInstanceId(filename);
                    // The content name is the file name with ".sapp" appended. For example, a key
                    // file named key1 is stored as key1.sapp.
                    addFileToContent(item, CidType.serverKey, filename, Admin, Path.GetFileName(filename) + ".sapp");
                    result.Add(item);
                }
                catch (Exception e)
                {
                    DumpEnv.addWarning(string.Format("Cannot backup key '{0}'", filename), e.Message);
                }
            }

            return result;
        }

        // dumpMailSettings    --------------------------------------------------
        private MailSettings dumpMailSettings()
        {
            // Any exception in this method discards the whole mail section: it logs a warning and
            // returns null.
            try
            {
                DumpEnv.addDebug("Dump server mail settings");
                MailSettings result = new MailSettings();
                if (serverParams.ContainsKey(MISC_MESSAGE_SUBMISSION))
                {
                    result.messageSubmission = new CBoolean(serverParams[MISC_MESSAGE_SUBMISSION], false);
                }
                if (serverParams.ContainsKey(MISC_RELAY))
                {
                    result.relay = RelayEntity.Parse(serverParams[MISC_RELAY], true);
                }
                else
                {
                    // With no relay key stored, relay is taken as enabled, which also lets the
                    // auth flags below apply.
                    result.relay = new RelayEntity(RelayType.enabled);
                }
                if (serverParams.ContainsKey(MISC_USE_VOCABULARY))
                {
                    result.useVocabulary = new CBoolean(serverParams[MISC_USE_VOCABULARY], false);
                }
                if (serverParams.ContainsKey(MISC_DOMAIN_KEYS_SIGN))
                {
                    result.signOutgoingMail = new CBoolean(serverParams[MISC_DOMAIN_KEYS_SIGN], false);
                }

                const string MISC_DMARC_POLICY = "dmarc_policy";
                if (serverParams.ContainsKey(MISC_DMARC_POLICY))
                {
                    // Uses the single-argument CBoolean constructor, unlike the other mail flags.
                    result.dmarcEnabled = new CBoolean(serverParams[MISC_DMARC_POLICY]);
                }

                // A certificate is looked up only when inbound_ssl is exactly "true" and a
                // certificate id is stored. If no row matches, certificate stays unset.
                if (serverParams.ContainsKey("inbound_ssl") && serverParams["inbound_ssl"] == "true" && serverParams.ContainsKey("inbound_ssl_cert_id"))
                {
                    using (PSASQLRecordSet rs = Db.query(@"SELECT * FROM certificates where id = ?", serverParams["inbound_ssl_cert_id"]))
                    {
                        if (rs.next())
                        {
                            result.certificate = CommonEnv.getStringHash(urlEncoded(rs["pvt_key"]));
                        }
                    }
                }

                // POP and SMTP auth and the poplock time are dumped only when relay is enabled.
                if (result.relay != null && result.relay.Value == RelayType.enabled)
                {
                    if (serverParams.ContainsKey(MISC_DIS_POP_AUTH))
                    {
                        // TryParse leaves val at 0 when parsing fails. For example, "1" gives
                        // popAuth false, while "0" or "abc" gives true.
                        int val = 0;
                        int.TryParse(serverParams[MISC_DIS_POP_AUTH], out val);
                        result.popAuth = new CBoolean(val == 0);
                    }
                    if (serverParams.ContainsKey(MISC_DIS_SMTP_AUTH))
                    {
                        int val = 0;
                        int.TryParse(serverParams[MISC_DIS_SMTP_AUTH], out val);
                        result.smtpAuth = new CBoolean(val == 0);
                    }
                    // Depends on popAuth having been set just above. Without a disable_pop_auth
                    // key, the poplock time is never copied.
                    if (serverParams.ContainsKey(MISC_POPLOCK_TIME) && result.popAuth != null && result.popAuth.Value)
                    {
                        result.poplockTime = serverParams[MISC_POPLOCK_TIME];
                    }
                }
                result.maxLetterSize = DumpEnv.DumpFunction.getMaxLetterSize();
                if (serverParams.ContainsKey(MISC_RBL))
                {
                    result.rbl = new Rbl();
                    result.rbl.status = new CBoolean(serverParams[MISC_RBL], false);
                    if (serverParams.ContainsKey(MISC_RBL_SERVER))
                    {
                        // Semicolon separators become commas. For example, "a;b" is stored as
                        // "a,b".
                        result.rbl.rblServer = serverParams[MISC_RBL_SERVER].Replace(';', ',');
                    }
                    else
                    {
                        // With status present but no server list stored, an empty string is
                        // written.
                        result.rbl.rblServer = string.Empty;
                    }
                }
                List<ListItem> listItems = new List<ListItem>();
                // Each badmailfrom domain becomes one list item.
                using (PSASQLRecordSet rs = Db.query(@"SELECT `domain` FROM `badmailfrom`"))
                {
                    while (rs.next())
                    {
                        ListItem item = new ListItem(rs[0]);
                        listItems.Add(item);
                    }
                }
                // The blackList element is always created, even when the table has no rows.
                result.blackList = new ListItems();
                if (listItems.Count > 0)
                    result.blackList.listItem = listItems;

                listItems.Clear();
                using (PSASQLRecordSet rs = Db.query(@"SELECT `ip_address`, `ip_mask` FROM `smtp_poplocks`"))
                {
                    while (rs.next())
                    {
                        ListItem item = new ListItem(string.Format("{0}/{1}", rs[0], rs[1]));
                        listItems.Add(item);
                    }
                }
                // The whiteList element is always created. Its item list is attached only when
                // rows were found.
                result.whiteList = new ListItems();
                if (listItems.Count > 0)
                    result.whiteList.listItem = listItems;

                List<ExternalWebmail> webmails = new List<ExternalWebmail>();
                using (PSASQLRecordSet rs = Db.query(@"SELECT `name`, `url`, `enabled` FROM `externalWebmails`"))
                {
                    while (rs.next())
                    {
                        // enabled counts as true only when the column holds exactly "1".
                        webmails.Add(new ExternalWebmail(rs["name"], rs["url"], rs["enabled"] == "1"));
                    }
                }
                result.externalWebmails = webmails;

                List<Types.NameValueElement> outOgoingMessagesParams = new List<Types.NameValueElement>();
                // Every serverParams key with this prefix is copied as a name/value pair. The list
                // is attached only when at least one key matched.
                foreach (var kvp in serverParams)
                {
                    if (kvp.Key.StartsWith("outgoing_messages_"))
                    {
                        outOgoingMessagesParams.Add(new Types.NameValueElement(kvp.Key, kvp.Value));
                    }
                }

                if(outOgoingMessagesParams.Count > 0)
                {
                    result.outgoingMessages = outOgoingMessagesParams;
                }

                return result;
            }
            catch (Exception e)
            {
                DumpEnv.addWarning("Unable to backup mail server settings", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Dumps DNS settings.
        /// </summary>
        private DnsSettings dumpDnsSettings()
        {
            // Any exception is logged as a warning and the method returns null, leaving
            // dnsSettings empty.
            DumpEnv.addDebug("Dump server dns settings");
            try
            {
                DnsSettings result = new DnsSettings();
                // Mapping: local gives local, on gives allow and off gives deny. Any other value
                // logs a warning and gives deny, and a missing key also gives deny.
                if (serverParams.ContainsKey(MISC_DNS_RECURSION))
                {
                    if (serverParams[MISC_DNS_RECURSION] == "local")
                    {
                        result.recursion = new DnsSettingsRecursionEntity(DnsSettingsRecursionType.local);
                    }
                    else if (serverParams[MISC_DNS_RECURSION] == "on")
                    {
                        result.recursion = new DnsSettingsRecursionEntity(DnsSettingsRecursionType.allow);
                    }
                    else if (serverParams[MISC_DNS_RECURSION] == "off")
                    {
                        result.recursion = new DnsSettingsRecursionEntity(DnsSettingsRecursionType.deny);
                    }
                    else
                    {
                        DumpEnv.addWarning(string.Format("Unknown dns recursion value '{0}'. Set to local", serverParams[MISC_DNS_RECURSION]));
                        result.recursion = new DnsSettingsRecursionEntity(DnsSettingsRecursionType.deny);
                    }
                }
                else
                {
                    result.recursion = new DnsSettingsRecursionEntity(DnsSettingsRecursionType.deny);
                }
                result.dnsZone = new DnsZone();
                result.dnsZone.type = new DnsZoneTypeEntity(DnsZoneType.master);
                // The zone is a master zone whose status is created from an empty string.
                result.dnsZone.status = createStatus(string.Empty);

                string[] acl;
                // Records are read with a null first argument. The ACL returned through out
                // becomes commonAcl only when it is non-empty.
                result.dnsZone.dnsrec = dumpDnsRecords(null, true, out acl);
                if (serverParams.ContainsKey(MISC_SOA_SERIAL_FORMAT))
                {
                    result.dnsZone.serialFormat = DnsZoneSertialFormatEntity.Parse(serverParams[MISC_SOA_SERIAL_FORMAT], true);
                }
                if (acl != null && acl.Length > 0)
                {
                    result.commonAcl = new ListItems();
                    result.commonAcl.listItem = ((IEnumerable<string>)acl).Select((string item) => new ListItem(item)).ToList<ListItem>();
                }

                List<DnsZoneParam> dnsParams = new List<DnsZoneParam>();
                DnsDumper dnsDumper = DumpAgent.DumpersFactory.DnsDumper;
                // Each SOA value is passed together with its unit, or "1" when no unit key exists.
                // The TTL key is stored as minttl.
                if (serverParams.ContainsKey(MISC_SOA_TTL))
                {
                    dnsDumper.DumpDnsZoneParam(dnsParams, DnsZoneParamName.minttl, serverParams[MISC_SOA_TTL],
                        serverParams.ContainsKey(MISC_SOA_TTL_UNIT) ? serverParams[MISC_SOA_TTL_UNIT] : "1");
                }
                if (serverParams.ContainsKey(MISC_SOA_REFRESH))
                {
                    dnsDumper.DumpDnsZoneParam(dnsParams, DnsZoneParamName.refresh, serverParams[MISC_SOA_REFRESH],
                        serverParams.ContainsKey(MISC_SOA_REFRESH_UNIT) ? serverParams[MISC_SOA_REFRESH_UNIT] : "1");
                }
                if (serverParams.ContainsKey(MISC_SOA_EXPIRE))
                {
                    dnsDumper.DumpDnsZoneParam(dnsParams, DnsZoneParamName.expire, serverParams[MISC_SOA_EXPIRE],
                        serverParams.ContainsKey(MISC_SOA_EXPIRE_UNIT) ? serverParams[MISC_SOA_EXPIRE_UNIT] : "1");
                }
                if (serverParams.ContainsKey(MISC_SOA_RETRY))
                {
                    dnsDumper.DumpDnsZoneParam(dnsParams, DnsZoneParamName.retry, serverParams[MISC_SOA_RETRY],
                        serverParams.ContainsKey(MISC_SOA_RETRY_UNIT) ? serverParams[MISC_SOA_RETRY_UNIT] : "1");
                }
                if (serverParams.ContainsKey(MISC_SOA_MINIMUM))
                {
                    dnsDumper.DumpDnsZoneParam(dnsParams, DnsZoneParamName.minimum, serverParams[MISC_SOA_MINIMUM],
                        serverParams.ContainsKey(MISC_SOA_MINIMUM_UNIT) ? serverParams[MISC_SOA_MINIMUM_UNIT] : "1");
                }
                result.dnsZone.dnsZoneParam = dnsParams;

                // Falls back to false when the key is missing or is not parsable as a boolean.
                bool subdomainOwnZones = false;
                if (serverParams.ContainsKey(MISC_SUBDOMAIN_OWN_ZONES))
                {
                    bool.TryParse(serverParams[MISC_SUBDOMAIN_OWN_ZONES], out subdomainOwnZones);
                }
                result.subdomainOwnZones = new CBoolean(subdomainOwnZones);

                return result;
            }
            catch (Exception e)
            {
                DumpEnv.addWarning("Cannot dump server dns setiings", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Dumps FTP settings.
        /// </summary>
        private FtpSettings dumpFtpSettings()
        {
            DumpEnv.addDebug("Dump server FTP settings");
            try
            {
                // A missing key returns null and is not treated as an error.
                if (!serverParams.ContainsKey(MISC_PASSIVE_FTP_PORT_RANGE))
                {
                    return null;
                }

                FtpSettings ftpSettings = new FtpSettings();
                ftpSettings.passiveModePortRange = serverParams[MISC_PASSIVE_FTP_PORT_RANGE];

                return ftpSettings;
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Cannot dump server FTP setiings", ex.Message);
            }
            return null;
        }

        // dumpCertificate    ---------------------------------------------------
        private List<Certificate> dumpCertificates()
        {
            DumpEnv.addDebug("Dump server certificates");
            List<Certificate> result = new List<Certificate>();
            // Without a repository id, the result is an empty list. The default certificate id,
            // when present, is the only id requested.
            if (serverParams.ContainsKey(MISC_CERT_REP_ID))
            {
                List<string> certIds = new List<string>(1);
                if (serverParams.ContainsKey(MISC_DEF_CERT_ID))
                {
                    certIds.Add(serverParams[MISC_DEF_CERT_ID]);
                }
                result.AddRange(getCertificatesFormRepository(serverParams[MISC_CERT_REP_ID], certIds));
            }
            return result;
        }

        /// <summary>
        /// The parameter named Owner is the content owner for skin directories; doServerDump passes
        /// Admin. When DumpSkinContent is off, an empty list is returned.
        /// </summary>
        private List<Skin> dumpSkins(object Owner)
        {
            List<Skin> result = new List<Skin>();
            if (DumpEnv.DumpSkinContent)
            {
                DumpEnv.addDebug("Dump skins");
                using (PSASQLRecordSet rs = Db.query("select * from `skins`"))
                {
                    while (rs.next())
                    {
                        string name = rs["name"];

                        try
                        {
                            // Don't save any <isSource/> element to XML.
                            Skin item = new Skin();
                            item.name = name;
                            item.id = rs["id"];
                            item.place = rs["place"];
                            // Each skin's directory is added under the name skin_ followed by its
                            // id. A failing skin is skipped with a warning.
                            addDirectoryToContent(item, CidType.skin, DumpEnv.GetSkinDir(item.place), Owner, string.Format("skin_{0}", item.id));
                            result.Add(item);
                        }
                        catch (Exception e)
                        {
                            DumpEnv.addWarning(string.Format("Cannot backup skin '{0}'", name), e.Message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds visibility settings from serverParams. A key that is absent leaves its field at
        /// its default.
        /// </summary>
        private ControlsVisibility dumpControlsVisibility()
        {
            DumpEnv.addDebug("Dump controls visibility settings");
            ControlsVisibility res = new ControlsVisibility();

            if (serverParams.ContainsKey(MISC_VISIBILITY_DOMAIN_REGISTRATION_BUTTONS))
            {
                // The stored flag means the buttons are shown, so it is parsed with true as the
                // second argument and then negated into the hide field.
                res.hideDomainRegistrationButtons = !(new CBoolean(serverParams[MISC_VISIBILITY_DOMAIN_REGISTRATION_BUTTONS], true));
            }

            if (serverParams.ContainsKey(MISC_VISIBILITY_CERTIFICATE_PURCHASING_BUTTONS))
            {
                res.hideCertificatePurchasingButtons = !(new CBoolean(serverParams[MISC_VISIBILITY_CERTIFICATE_PURCHASING_BUTTONS], true));
            }

            if (serverParams.ContainsKey(MISC_VISIBILITY_EXTRA_SERVICES_BUTTONS))
            {
                res.hideExtraServicesButtons = !(new CBoolean(serverParams[MISC_VISIBILITY_EXTRA_SERVICES_BUTTONS], true));
            }

            if (serverParams.ContainsKey(MISC_VISIBILITY_MAIL_BOUNCING_CONTROLS))
            {
                res.hideMailBouncingControls = !(new CBoolean(serverParams[MISC_VISIBILITY_MAIL_BOUNCING_CONTROLS], true));
            }

            if (serverParams.ContainsKey(MISC_VISIBILITY_DOMAIN_REGISTRATION_URL))
            {
                res.domainRegistrationUrl = serverParams[MISC_VISIBILITY_DOMAIN_REGISTRATION_URL];
            }

            if (serverParams.ContainsKey(MISC_VISIBILITY_DOMAIN_MANAGEMENT_URL))
            {
                res.domainManagementUrl = serverParams[MISC_VISIBILITY_DOMAIN_MANAGEMENT_URL];
            }

            if (serverParams.ContainsKey(MISC_VISIBILITY_CERT_PURCHASING_URL))
            {
                res.certPurchasingUrl = serverParams[MISC_VISIBILITY_CERT_PURCHASING_URL];
            }

            if (serverParams.ContainsKey(MISC_VISIBILITY_MPC_PORTAL_URL))
            {
                res.mpcPortalUrl = serverParams[MISC_VISIBILITY_MPC_PORTAL_URL];
            }

            return res;
        }

        /// <summary>
        /// Fields stay unset when their keys are absent. The process count is copied as text.
        /// </summary>
        private BackupSettings dumpBackupSettings()
        {
            DumpEnv.addDebug("Dump backup server-wide settings");
            BackupSettings settings = new BackupSettings();
            if (serverParams.ContainsKey(MISC_MAX_BU_PROC_NUMBER))
            {
                settings.maxProcesses = serverParams[MISC_MAX_BU_PROC_NUMBER];
            }
            if (serverParams.ContainsKey(MISC_BU_NICE))
            {
                settings.lowPriority = new CBoolean(serverParams[MISC_BU_NICE], false);
            }
            if (serverParams.ContainsKey(MISC_BU_NOZIP))
            {
                settings.doNotCompress = new CBoolean(serverParams[MISC_BU_NOZIP], false);
            }

            return settings;
        }

        private ServerPreferences dumpServerPreferences()
        {
            DumpEnv.addDebug("Dump server preferences");
            // This object is later reused by doServerDump for panelMode and by
            // dumpAdminAccessRestrictions, so it is always returned rather than null.
            ServerPreferences pref = new ServerPreferences();
            if (serverParams.ContainsKey(MISC_FORBIRD_CREATE_DNS_SUBZONES))
            {
                pref.forbidCreateDnsSubzone = new CBoolean(serverParams[MISC_FORBIRD_CREATE_DNS_SUBZONES]);
            }
            if (serverParams.ContainsKey(MISC_FORCE_DB_USER_PREFIX))
            {
                pref.forceDbUserPrefix = new CBoolean(serverParams[MISC_FORCE_DB_USER_PREFIX]);
            }
            if (serverParams.ContainsKey(MISC_DB_USER_LEN))
            {
                pref.dbUserLength = serverParams[MISC_DB_USER_LEN];
            }
            if (serverParams.ContainsKey(MISC_HIDE_ADVERT))
            {
                pref.hideTopAdvertisement = new HideTopAdvertisement();
                pref.hideTopAdvertisement.hide = new CBoolean(serverParams[MISC_HIDE_ADVERT], false);
            }
            if (serverParams.ContainsKey(MISC_TRAFF_ACCOUNT))
            {
                pref.trafficDirection = new psadumpschema.TrafficDirection();
                if (serverParams[MISC_TRAFF_ACCOUNT] == "1")
                    pref.trafficDirection.traffic = new TrafficDirectionEntity(Types.TrafficDirection.incoming);
                else if (serverParams[MISC_TRAFF_ACCOUNT] == "2")
                    pref.trafficDirection.traffic = new TrafficDirectionEntity(Types.TrafficDirection.outgoing);
                else
                    pref.trafficDirection.traffic = new TrafficDirectionEntity(Types.TrafficDirection.bidirectional);
            }
            if (serverParams.ContainsKey(MISC_RESTART_INTERVAL))
            {
                pref.restartApache = serverParams[MISC_RESTART_INTERVAL];
            }
            if (serverParams.ContainsKey(MISC_STAT_TTL))
            {
                pref.statKeep = serverParams[MISC_STAT_TTL];
            }
            if (serverParams.ContainsKey(MISC_MULTIPLY_LOGIN))
            {
                pref.multipleSession = new CBoolean(serverParams[MISC_MULTIPLY_LOGIN], false);
            }
            if (serverParams.ContainsKey(MISC_DISABLE_LOCK_SCREEN))
            {
                // Double inversion: the stored value means disabled, and lockScreen holds the
                // enabled sense.
                pref.lockScreen = new CBoolean(!new CBoolean(serverParams[MISC_DISABLE_LOCK_SCREEN], false).Value);
            }
            if (serverParams.ContainsKey(MISC_SIZE_COUNT_TYPE))
            {
                pref.diskSpaceCountType = new psadumpschema.DiskSpaceCountType();
                if (serverParams[MISC_SIZE_COUNT_TYPE] == "byte")
                    pref.diskSpaceCountType.countType = new DiskSpaceCountTypeEntity(Types.DiskSpaceCountType.size);
                else
                    pref.diskSpaceCountType.countType = new DiskSpaceCountTypeEntity(Types.DiskSpaceCountType.sizeInMB);
            }
            // The diskUsage container is always created. Each include flag only adds an empty
            // marker when its value matches "True" case-insensitively.
            pref.diskUsage = new DiskUsage();
            if (serverParams.ContainsKey(MISC_INC_LOGS))
            {
                // true.ToString() is "True", and the comparison ignores case, so "true" also
                // matches.
                if (string.Compare(serverParams[MISC_INC_LOGS], true.ToString(), true) == 0)
                    pref.diskUsage.includeLogs = new EmptyTypeEntity();
            }
            if (serverParams.ContainsKey(MISC_INC_DB))
            {
                if (string.Compare(serverParams[MISC_INC_DB], true.ToString(), true) == 0)
                    pref.diskUsage.includeDatabases = new EmptyTypeEntity();
            }
            if (serverParams.ContainsKey(MISC_INC_MBOX))
            {
                if (string.Compare(serverParams[MISC_INC_MBOX], true.ToString(), true) == 0)
                    pref.diskUsage.includeMailboxes = new EmptyTypeEntity();
            }
            if (serverParams.ContainsKey(MISC_INC_MAILLIST))
            {
                if (string.Compare(serverParams[MISC_INC_MAILLIST], true.ToString(), true) == 0)
                    pref.diskUsage.includeMaillists = new EmptyTypeEntity();
            }
            if (serverParams.ContainsKey(MISC_INC_DOMAINDUMPS))
            {
                if (string.Compare(serverParams[MISC_INC_DOMAINDUMPS], true.ToString(), true) == 0)
                    pref.diskUsage.includeDomaindumps = new EmptyTypeEntity();
            }
            if (serverParams.ContainsKey(MISC_INC_MSSQL_DB))
            {
                if (string.Compare(serverParams[MISC_INC_MSSQL_DB], true.ToString(), true) == 0)
                    pref.diskUsage.includeMssqlDatabases = new EmptyTypeEntity();
            }
            if (serverParams.ContainsKey(MISC_INC_MYSQL_DB))
            {
                if (string.Compare(serverParams[MISC_INC_MYSQL_DB], true.ToString(), true) == 0)
                    pref.diskUsage.includeMysqlDatabases = new EmptyTypeEntity();
            }
            if (serverParams.ContainsKey(MISC_APSCATALOG_URL))
            {
                pref.apsCatalogUrl = serverParams[MISC_APSCATALOG_URL];
            }
            if (serverParams.ContainsKey(MISC_DISABLE_MAIL_UI))
            {
                pref.disableMailUi = new CBoolean(serverParams[MISC_DISABLE_MAIL_UI]);
            }
            if (serverParams.ContainsKey(MISC_INC_ADMINDUMPS))
            {
                if (string.Compare(serverParams[MISC_INC_ADMINDUMPS], true.ToString(), true) == 0)
                    pref.diskUsage.includeAdmindumps = new EmptyTypeEntity();
            }

            // Both helpers write into the same preferences object before it is returned.
            dumpTechnicalDomain(pref);
            dumpUpdateSettings(pref);

            // The two node settings are read only when the panel version is at least 11.1.17. On
            // older versions disableSni and ftpOverSsl stay unset.
            if (ixvarel.Config.getPSAVersion() >= new Version("11.1.17"))
            {
                // Defaults to false, and is overwritten only if a sniDisabled row exists.
                pref.disableSni = false;
                string sqlQuery = @"SELECT c.name AS name, value FROM ServiceNodeConfiguration AS c LEFT JOIN ServiceNodes AS n ON c.serviceNodeId = n.id WHERE n.ipAddress = 'local' AND ((section = 'webServer' AND c.name = 'sniDisabled') OR (section = 'ftpServer' AND c.name = 'ftpOverSsl'))";
                using (PSASQLRecordSet rs = Db.query(sqlQuery))
                {
                    while (rs.next())
                    {
                        if (rs["name"] == "sniDisabled")
                        {
                            pref.disableSni = new CBoolean(rs["value"]);
                        }
                        else if (rs["name"] == "ftpOverSsl")
                        {
                            pref.ftpOverSsl = rs["value"];
                        }
                    }
                }
            }

            return pref;
        }

        /// <summary>
        /// Reads the PSA administrator access restrictions from cp_access.
        /// </summary>
        private void dumpAdminAccessRestrictions()
        {
            // Reads every cp_access row. The restrictions element is attached only when rows
            // exist, and any failure, including a missing serverPreferences, ends in a warning.
            try
            {
                List<AdminAccessRestrictionsItem> items = new List<AdminAccessRestrictionsItem>();
                using (PSASQLRecordSet rs = Db.query("SELECT type, netaddr, netmask FROM cp_access"))
                {
                    // Read entries.
                    while (rs.next())
                    {
                        AdminAccessRestrictionsItem item = new AdminAccessRestrictionsItem();
                        // Parses the type column into an access type entity.
                        item.accessType = AccessTypeEntity.Parse(rs["type"]);
                        item.ipAddress = new CIpAddress(rs["netaddr"]);
                        item.ipSubnetMask = rs["netmask"];
                        items.Add(item);
                    }
                }

                // Requires serverPreferences from dumpServerPreferences, which doServerDump runs
                // earlier.
                if (items.Count > 0) // only place element if it is not empty
                {
                    Server.serverPreferences.adminAccessRestrictions = new AdminAccessRestrictions();
                    Server.serverPreferences.adminAccessRestrictions.items = items;
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup administrator access restrictions", ex.Message);
            }
        }

        /// <summary>
        /// Dumps notifications settings.
        /// </summary>
        private void dumpNotifications()
        {
            // Builds one notification per row. Any exception warns and may leave
            // Server.notifications unset, or set without the expiration days.
            List<Notification> notificationList = new List<Notification>();
            try
            {
                using (PSASQLRecordSet rs = Db.query("SELECT * FROM Notifications"))
                {
                    while (rs.next())
                    {
                        Notification notification = new Notification();
                        notification.code = rs["code"];
                        // The four send flags are true only when their column holds exactly "1".
                        notification.send2admin = new Types.CBoolean(rs["send2admin"] == "1");
                        notification.send2reseller = new Types.CBoolean(rs["send2reseller"] == "1");
                        notification.send2client = new Types.CBoolean(rs["send2client"] == "1");
                        notification.send2email = new Types.CBoolean(rs["send2email"] == "1");
                        notification.email = rs["email"];
                        notification.subj = rs["subj"];

                        int noteId;
                        // Note text is looked up only when note_id parses as an integer. Only
                        // non-empty text is attached.
                        if (int.TryParse(rs["note_id"], out noteId))
                        {
                            using (PSASQLRecordSet rs2 = Db.query("SELECT text FROM Notes WHERE id = ?", noteId))
                                if (rs2.next())
                                    if (!string.IsNullOrEmpty(rs2["text"]))
                                    {
                                        // The note text is stored as base64 of its UTF-8 bytes and
                                        // marked with a base64 encoding.
                                        notification.noticeText = new NoticeText(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rs2["text"])));
                                        notification.noticeText.encoding = new EncodingEntity(Types.Encoding.base64);
                                    }
                        }
                        notificationList.Add(notification);
                    }
                }

                Server.notifications = new Notifications();
                Server.notifications.notifications = notificationList;

                using (PSASQLRecordSet rs = Db.query("SELECT val FROM misc WHERE param = 'exp_warn_time'"))
                {
                    int expirationWarningDays = 1; // Defailt value, 1 day notice nr.1
                    const string cStrNo1stExpWarnDays = "val"; // Column name for key field.

                    // int.TryParse sets the value to 0 on failure, so the explicit reset keeps the
                    // default. For example, "abc" gives 1 and "7" gives 7.
                    if (!rs.next() || string.IsNullOrEmpty(rs[cStrNo1stExpWarnDays]) || !int.TryParse(rs[cStrNo1stExpWarnDays], out expirationWarningDays))
                        expirationWarningDays = 1;

                    Server.notifications.expirationWarningDays = new CInt(expirationWarningDays);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addDebug("Unable to backup Notifications", ex.ToString());
                DumpEnv.addWarning("Unable to backup Notifications", ex.Message);
            }
        }

        /// <summary>
        /// Dump the panel certificate and optionally the root chain depending on whether it's present.
        /// </summary>
        private void dumpPanelCertificate()
        {
            // The panel certificate file is required, and a missing file only warns. The root
            // chain is added only when its file exists.
            try
            {
                DumpEnv.addDebug("Dumping panel certificate");

                // Check whether the certificate file exists. We're not using PanelSslCertPath here
                // because we may or may not have the rights to get the directory stuff.
                string certFilePath = Path.Combine(CommonEnv.PanelAdminConfDir, "httpsd.pem");
                if (!System.IO.File.Exists(certFilePath))
                {
                    DumpEnv.addWarning("Unable to backup panel certificate. Certificate file not found");
                    return;
                }

                // Created here if the certificate section earlier in doServerDump found nothing.
                if (Server.certificates == null)
                {
                    Server.certificates = new ServerCertificates();
                }

                Server.certificates.panelCertificate = new PanelCertificate();
                Server.certificates.panelCertificate.certificate = getFileContentAsBase64String(certFilePath);

                // We dump the root chain only if we find it, this is optional
                string rootChainFilePath = Path.Combine(CommonEnv.PanelAdminConfDir, "rootchain.pem");
                if (System.IO.File.Exists(rootChainFilePath))
                {
                    Server.certificates.panelCertificate.rootchain = getFileContentAsBase64String(rootChainFilePath);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup panel certificate", ex.Message);
            }
        }

        /// <summary>
        /// Reads the whole file as text, then returns base64 of its ASCII encoding. It is used for
        /// PEM, ini and conf files.
        /// </summary>
        private static string getFileContentAsBase64String(string filename)
        {
            using (StreamReader reader = new StreamReader(filename))
            {
                return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(reader.ReadToEnd()));
            }
        }

        /// <summary>
        /// Dumps the site isolation setting.
        /// This may not exist on the server if used on an older release.
        /// </summary>
        private void dumpSiteIsolation()
        {
            // Adds the isolation settings file only when it exists. A missing file is silent, and
            // a read failure warns.
            try
            {
                DumpEnv.addDebug("Dumping site isolation config");

                string filePath = Path.Combine(CommonEnv.PanelAdminConfDir, "site_isolation_settings.ini");
                if (System.IO.File.Exists(filePath))
                {
                    Server.siteIsolation = new SiteIsolation();
                    Server.siteIsolation.config = getFileContentAsBase64String(filePath);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup site isolation config", ex.Message);
            }
        }

        /// <summary>
        /// Example: "true" or "TRUE" counts as power-user mode, while "1" or a missing key does
        /// not.
        /// </summary>
        private bool isPowerUserMode()
        {
            return serverParams.ContainsKey(MISC_POWER_USER_PANEL) &&
                string.Compare(serverParams[MISC_POWER_USER_PANEL], bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Dump servers Drilldowns
        /// </summary>
        private void dumpDrilldowns()
        {
            // Skipped in configuration-only backups. The health configuration file is added only
            // when it exists.
            try
            {
                if (DumpEnv.ConfigurationOnly)
                    return;
                string filePath = Path.Combine(CommonEnv.PanelAdminConfDir, "custom-health-config.xml");
                if (System.IO.File.Exists(filePath))
                    addFileToContent(Server, CidType.drilldownConfig, filePath, Admin, "dd_conf");
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup drilldowns config", ex.Message);
            }
        }

        /// <summary>
        /// Takes the first admin client row. An empty external id leaves Admin.externalId
        /// unchanged.
        /// </summary>
        private void dumpExternalId()
        {
            using (PSASQLRecordSet rs = Db.query("SELECT external_id from clients where type = 'admin'"))
            {
                if (rs.next() && !string.IsNullOrEmpty(rs["external_id"]))
                {
                    Admin.externalId = rs["external_id"];
                }
            }
        }

        /// <summary>
        /// With no admin row, the method returns and Admin.permissions is left unchanged. An empty
        /// perm_id gives an empty permission list.
        /// </summary>
        private void dumpAdminPermissions()
        {
            string permId;
            using (PSASQLRecordSet rs = Db.query("SELECT perm_id from clients where type = 'admin'"))
            {
                if (!rs.next())
                    return;
                // PARAM_PERM_ID comes from the base class and names the perm_id column selected
                // above.
                permId = rs[PARAM_PERM_ID];
            }

            List<Permission> permissions = new List<Permission>();
            if (!string.IsNullOrEmpty(permId))
            {
                permissions.AddRange(getPermissions(permId));
            }
            Admin.permissions = permissions;
        }

		/// <summary>
		/// Copies the misc settings directly, not from serverParams, so node configuration values
		/// merged in fillServerParams are not included. The element is attached only when at least
		/// one setting exists.
		/// </summary>
		private void dumpMisc()
        {
            try
            {
                List<Types.NameValueElement> misc = new List<Types.NameValueElement>();
                foreach (KeyValuePair<string, string> kv in DumpAgent.DumpersFactory.ServerSettingsDumper.MiscSettings)
                    misc.Add(new Types.NameValueElement(kv.Key, kv.Value));

                if (misc.Count > 0)
                {
                    Server.misc = new ServerMisc();
                    Server.misc.param = misc;
                }
            }
            catch (Exception ex)
            {
                // Failures are reported through onError, not as a plain warning.
                DumpEnv.onError("Unable to dump psa.misc table content", ex);
            }
		}

		/// <summary>
		/// Settings are always dumped. The data directory and link records are added only for full
		/// backups.
		/// </summary>
		private void dumpFileSharing()
        {
            dumpServerFileSharingSettings();
            if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyMail)
            {
                try
                {
                    string folder = Path.Combine(DumpEnv.VHostDir, c_fileSharingDomainName);
                    // The "unlisted" name goes in the final list argument of
                    // addDirectoryToContent. The directory and the link records share one try
                    // block, so a directory failure also skips the links.
                    addDirectoryToContent(this.Server, CidType.fileSharingData, folder, this.Server, c_fileSharingDomainName, null, new string[] {"unlisted"});
                    dumpServerFileSharingUnlistedFiles();
                }
                catch (Exception ex)
                {
                    DumpEnv.onError("Unable to backup file sharing", ex);
                }
            }
        }

        /// <summary>
        /// Dumps update settings.
        /// </summary>
        private void dumpUpdateSettings(ServerPreferences serverPrefs)
        {
            // Builds update settings from smb and misc values. Any exception is ignored and
            // updateSettings stays unset.
            try
            {
                // Comes from m_smbSettings and matches "True" case-insensitively.
                bool auto = m_smbSettings.ContainsKey(MISC_AUTOMATIC_UPDATES) &&
                    string.Equals(m_smbSettings[MISC_AUTOMATIC_UPDATES], bool.TrueString, StringComparison.OrdinalIgnoreCase);

                bool updateToNextRelease = serverParams.ContainsKey(MISC_AUTOUPGRADE_TO_STABLE) &&
                    string.Equals(serverParams[MISC_AUTOUPGRADE_TO_STABLE], bool.TrueString, StringComparison.OrdinalIgnoreCase);

                // Example: with no branch key stored, the branch becomes "release".
                string branch = serverParams.ContainsKey(MISC_AUTOUPGRADE_BRANCH) ? serverParams[MISC_AUTOUPGRADE_BRANCH] : "release";

                serverPrefs.updateSettings = new UpdateSettings(auto, updateToNextRelease, branch);
            }
            catch (Exception ex)
            {
                DumpEnv.ignoreException(ex);
            }
        }

        /// <summary>
        /// Dumps technical domain from DB psa.misc table
        /// </summary>
        private void dumpTechnicalDomain(ServerPreferences serverPrefs)
        {
            // Does nothing when neither preview-zone key exists.
            if (!serverParams.ContainsKey(MISC_PREVIEW_ZONE_DOMAIN_ID) && !serverParams.ContainsKey(MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME))
            {
                return;
            }
            //try to get domain name by id
            string domainName = null;
            if (serverParams.ContainsKey(MISC_PREVIEW_ZONE_DOMAIN_ID))
            {
                // Resolves the stored domain id to its name.
                domainName = PsaStructure.GetDomainFromId(serverParams[MISC_PREVIEW_ZONE_DOMAIN_ID]);
            }
            if (serverParams.ContainsKey(MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME))
            {
                // Overrides the name resolved from the id. For example, with both keys present,
                // the external name is used.
                domainName = serverParams[MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME];
            }
            // An empty result leaves technicalDomain unset.
            if (!string.IsNullOrEmpty(domainName))
            {
                serverPrefs.technicalDomain = domainName;
            }
        }

        /// <summary>
        /// Adds the customization file as base64 only when it exists. A read failure only warns.
        /// </summary>
        private void dumpCustomization()
        {
            try
            {
                DumpEnv.addDebug("Dumping customization config");

                string filePath = Path.Combine(CommonEnv.PanelAdminConfDir, "customizations.conf");
                if (System.IO.File.Exists(filePath))
                {
                    Server.customization = new Customization();
                    Server.customization.config = getFileContentAsBase64String(filePath);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup customization config", ex.Message);
            }
        }

        /// <summary>
        /// Runs the base embedding first, then adds administrator data when Admin is available.
        /// </summary>
        protected override void embedData(object obj, System.Xml.XmlDocument data)
        {
            base.embedData(obj, data);            

            Admin admin = Admin;
            if (admin != null)
            {
                this.embedAdminData(admin, data);
            }         
        }

        private void embedAdminData(Admin admin, System.Xml.XmlDocument data)
        {
            // Scheduled tasks are replaced, not appended, and only when preferences exist.
            if (admin.preferences != null)
            {
                admin.preferences.scheduledTasks = new List<ScheduledTask>();

                // Each scheduled-tasks/scheduled-task element under the document root is converted
                // by a new ScheduledTaskDumper.
                var scheduledTaskNodes = data.DocumentElement.SelectNodes("scheduled-tasks/scheduled-task");
                foreach (System.Xml.XmlElement scheduledTaskNode in scheduledTaskNodes)
                {
                    admin.preferences.scheduledTasks.Add(new ScheduledTaskDumper(DumpAgent).dumpScheduledTask(scheduledTaskNode));
                }
            }
        }

        /// <summary>
        /// The restrictedDomains container is always set on success. Its list is attached only when
        /// rows were found.
        /// </summary>
        private void dumpRestrictedDomains()
        {
            try
            {
                List<RestrictedDomain> res = new List<RestrictedDomain>();
                using (PSASQLRecordSet rs = Db.query(@"SELECT `name` FROM `RestrictedDomains`"))
                {
                    while (rs.next())
                    {
                        res.Add(new RestrictedDomain(rs["name"]));
                    }
                }

                Server.restrictedDomains = new RestrictedDomains();
                if (res.Count > 0)
                    Server.restrictedDomains.restrictedDomain = res;
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to dump restricted", ex.Message);
            }
        }

        /// <summary>
        /// Collects descriptions of all domains plus the administrator's direct child clients. It
        /// relies on Admin.preferences, which doServerDump created before this call.
        /// </summary>
        private void dumpDescriptions()
        {
            try
            {
                List<Description> res = new List<Description>();
                // Domain rows get the fixed type "domain". Client rows below keep their own type
                // column.
                using (PSASQLRecordSet rs = Db.query(@"SELECT name, adminDescription AS description, 'domain' AS type FROM domains"))
                {
                    while (rs.next())
                    {
                        res.Add(createDescription(rs));
                    }
                }

                using (PSASQLRecordSet rs = Db.query(@"SELECT login AS name, description, type FROM clients WHERE parent_id = ?", this.Admin.id))
                {
                    while (rs.next())
                    {
                        res.Add(createDescription(rs));
                    }
                }

                // Replaces any descriptions already present.
                Admin.preferences.descriptions = new Descriptions();
                Admin.preferences.descriptions.description = res;
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to dump admins descriptions", ex.Message);
            }
        }

        /// <summary>
        /// Both queries alias their columns to name, description and type, so one builder serves
        /// both result sets.
        /// </summary>
        private Description createDescription(PSASQLRecordSet rs)
        {
            Description item = new Description(rs["description"]);
            item.objectName = rs["name"];
            item.objectType = rs["type"];
            return item;
        }

        /// <summary>
        /// Outputs stay null when the management utility is not available. The caller requires both
        /// a base directory and at least one rule set.
        /// </summary>
        private void getModSecurityDirs(out string baseDir, out List<string> ruleSets)
        {
            baseDir = null;
            ruleSets = null;

            var execUtil = "modsecuritymng.exe";
            if (!DumpEnv.isExecUtilExists(execUtil))
            {
                return;
            }

            try
            {
                var execReult = DumpEnv.execUtil(execUtil, "--rules-base-dir");
                if (execReult.Length > 0)
                {
                    // Only the first output line is taken as the base directory.
                    baseDir = execReult[0];
                }

                ruleSets = new List<string>();
                foreach (var ruleSet in DumpEnv.execUtil(execUtil, "--list-rulesets"))
                {
                    // Empty output lines are dropped.
                    if (!string.IsNullOrEmpty(ruleSet))
                    {
                        ruleSets.Add(ruleSet);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, values already set are kept. For example, baseDir can be set while
                // ruleSets is an empty list.
                this.DumpEnv.addDebug("Unable to get rules base dir and rule sets list from modsecuritymng", ex.ToString());
            }
        }

        /// <summary>
        /// Returns null when no row exists, when the value is empty, or when the query fails. An
        /// empty client id throws ArgumentException before the try block.
        /// </summary>
        private PpbConnection getPpbConnection(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentException("Client Id is null or empty string", "clientId");
            }

            try
            {
                using (PSASQLRecordSet rs = Db.query("SELECT `val` FROM `cl_param` WHERE `cl_id` = ? AND `param` = '?'",
                    clientId, PARAM_PPB_URL))
                {
                    if (!rs.next())
                    {
                        return null;
                    }

                    return string.IsNullOrEmpty(rs[0]) ? null : new PpbConnection(rs[0]);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addDebug("Unable to backup billing information", ex.ToString());
                // A failure is logged both as a debug trace and as an error before returning null.
                DumpEnv.addError("Unable to backup billing information", ex);
                return null;
            }
        }
    }
}
