/*
 * Builds the backup description of one client account from the PSA database into a `Client` schema
 * object. The constructor sets the owner data and registers the client path. `dump` then runs
 * `doClientDump` inside a begin/end account scope. `doClientDump` fills properties, contact info,
 * parameters, limits, permissions, skeleton content, IP pool, templates, traffic and domains, then
 * calls the overridable extras and extensions. The protected `clientParams` dictionary is loaded
 * partway through `doClientDump`. `dumpLimitsAndPermissions` and the APS bundle step in
 * `dumpClientExtra` read it, so they must run after that load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa9dumpagent;

namespace psa9dumpagent
{
    #region Class PSAClientObject
    /// <summary>
    /// Dumps a single client account; subclasses can change the content owner, the custom buttons,
    /// the extras and the business-model check through the virtual members.
    /// </summary>
    internal class PSAClientObject : PSADumpObject
    {
        #region Class Constructor PSAClientObject
        /// <summary>
        /// Sets the owner GUID on the passed client, copies the owner name only when the owner is a
        /// `Reseller`, and registers the client's path under its owner before any dump work starts.
        /// </summary>
        public PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames)
            : base(dumpAgent, owner)
        {
            // The LEFT OUTER JOIN keeps a client row even when it has no matching `accounts` row;
            // the password columns then come back empty, which `doClientDump` handles. Db.query
            // fills the quoted '?' with the client login.
            m_sqlSelectClientInfo = "SELECT clients.*, accounts.password passwd, accounts.`type` passwd_type "
            + "FROM clients LEFT OUTER JOIN accounts ON clients.account_id = accounts.id "
            + "WHERE `login` = '?'";

            m_client = client;
            m_domainNames = domainNames;
            m_client.ownerGuid = getOwnerGuid();

            // Note: m_domainNames can be empty
            if (owner is Reseller)
            {
                m_client.ownerName = ((Reseller)owner).Name;
            }

            DumpAgent.FsCreator.RegistryClientObjectPath(Client, Owner);
        }
        #endregion

        #region Property PSAClientObject.Client
        protected Client Client
        {
            get { return m_client; }
        }
        #endregion

        #region Method PSAClientObject.dump
        /// <summary>
        /// `EndAccount` sits in `finally`, so the account scope is closed even when `doClientDump`
        /// throws, for example when the client row is missing. The exception itself still
        /// propagates to the caller.
        /// </summary>
        public override void dump()
        {
            DumpEnv.BeginAccount(Client.name);

            try
            {
                doClientDump();
            }
            finally
            {
                DumpEnv.EndAccount(Client.name);
            }
        }
        #endregion

        #region Method PSAClientObject.getContentOwner
        /// <summary>
        /// By default the client itself owns the dumped content; the skeleton folder and the
        /// domains are attached to whatever this returns.
        /// </summary>
        protected virtual object getContentOwner()
        {
            return Client;
        }
        #endregion

        #region Method PSAClientObject.doClientDump
        //Client parameters.
        protected Dictionary<string, string> clientParams = new Dictionary<string, string>();
        /// <summary>
        /// Adds the column value under `name` only when it is non-empty, and returns whether it
        /// did, so a caller can post-process just the values it stored. Adding the same `name`
        /// twice to one dictionary would throw, so each name is used once per call site.
        /// </summary>
        private bool addPinfo(Dictionary<PInfoName, string> pinfo, PSASQLRecordSet rs, PInfoName name, string fieldName)
        {
            if (!string.IsNullOrEmpty(rs[fieldName]))
            {
                pinfo.Add(name, rs[fieldName]);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Stores the domain templates looked up by client id in the client preferences.
        /// </summary>
        private void dumpDomainTemplates()
        {
            Client.preferences.domainTemplate =
                DumpAgent.DumpersFactory.TemplateDumper.
                    getDomainTemplates(Client.id);
        }

        /// <summary>
        /// The order of the steps matters. Properties and preferences are created first, and
        /// parameters are loaded before limits, permissions and extras, which read them. An
        /// exception in any step aborts the rest of the dump.
        /// </summary>
        protected void doClientDump()
        {
            #region Init <properties>
            // Fresh objects are created here, so nothing from an earlier dump of the same client
            // object survives.
            Client.preferences = new ClientPreferences();
            Client.properties = new ClientProperties();
            #endregion   // Init <properties>
            #region Dump common account info
            string dealId = null;
            DumpEnv.addDebug("Dump account preferences");
            #region Query account info from PSA accounts structure
            var limitsId = string.Empty;
            var permId = string.Empty;

            using (PSASQLRecordSet rs = Db.query(m_sqlSelectClientInfo, Client.name))
            {
                // A login with no row ends the whole dump with `BUException`; none of the later
                // sections run.
                if (!rs.next())
                {
                    throw new BUException(
                        string.Format("Could not found client '{0}' in the database!", Client.name));
                }

                #region Parse query result and fill <properties> (<preferences>) members
                // The ids are copied to locals declared outside the `using` block, so they are
                // still available to `dumpLimitsAndPermissions` after the record set is disposed.
                limitsId = rs["limits_id"];
                permId = rs[PARAM_PERM_ID];

                dealId = rs["tmpl_id"];

                Client.crDate = getDateFromValue(rs["cr_date"]);
                Client.contact = rs["pname"];

                // passwd special case. Don't assume us having passwd for all accounts.
                Password passwd;
                // An empty type means there was no joined `accounts` row or no stored type. An
                // empty encrypted password is stored instead, so `properties.password` is set in
                // both cases.
                if (string.IsNullOrEmpty(rs["passwd_type"]))
                {
                    passwd = new Password(string.Empty, PasswordType.encrypted);
                }
                else
                {
                    passwd = new Password(rs["passwd"], rs.getEnum<PasswordType>("passwd_type"));
                }
                Client.properties.password = passwd;

                Client.properties.status = createStatus(rs["status"]);

                #region ---- account personal info (contact)
                Dictionary<PInfoName, string> persInfo
                    = new Dictionary<PInfoName, string>();

                addPinfo(persInfo, rs, PInfoName.address, "address");
                addPinfo(persInfo, rs, PInfoName.city, "city");
                addPinfo(persInfo, rs, PInfoName.cname, "cname");
                // Only a country that was actually present is normalized; an absent country stays
                // out of the contact list.
                if (addPinfo(persInfo, rs, PInfoName.country, "country"))
                {
                    persInfo[PInfoName.country] = normalizeCountry(
                        persInfo[PInfoName.country]);
                }
                addPinfo(persInfo, rs, PInfoName.email, "email");
                addPinfo(persInfo, rs, PInfoName.fax, "fax");
                addPinfo(persInfo, rs, PInfoName.locale, PARAM_LOCALE);
                addPinfo(persInfo, rs, PInfoName.pname, "pname");
                addPinfo(persInfo, rs, PInfoName.phone, "phone");
                addPinfo(persInfo, rs, PInfoName.state, "state");
                addPinfo(persInfo, rs, PInfoName.zip, "pcode");

                // Builds one `PInfo` per stored field, so contact fields that were empty in the
                // database are left out of the dump.
                List<PInfo> lst = new List<PInfo>(persInfo.Count);
                foreach (PInfoName curName in persInfo.Keys)
                {
                    PInfo tmpInfo = new PInfo(persInfo[curName]);
                    tmpInfo.name = new global::psadumpschema.Types.PInfoNameEntity(curName);
                    lst.Add(tmpInfo);
                }
                Client.preferences.pinfo = lst;
                #endregion  // ---- account personal info (contact)
                #endregion  // Parse query results and fill <properties> and <limits>
            }
            #endregion   // Query account info from PSA accounts structure
            #region Query and parse account parameters
            // The field outlives a single call, so it is emptied before reloading. A duplicate key
            // returned by `getClientParams` would make `Dictionary.Add` throw.
            clientParams.Clear();
            DumpAgent.DumpersFactory.ClientDumper.getClientParams(Client.id).ToList()
                .ForEach(clientParam => clientParams.Add(clientParam.Key, clientParam.Value));

            if (clientParams.ContainsKey(PARAM_MAX_BUTTON_LEN))
            {
                Client.maxButtonLength = clientParams[PARAM_MAX_BUTTON_LEN];
            }
            if (clientParams.ContainsKey(PARAM_DISABLE_LOCK_SCREEN))
            {
                Client.lockScreen = new CBoolean(clientParams[PARAM_DISABLE_LOCK_SCREEN], false);
            }
            #endregion   // Query and parse account parameters
            #region Dump IIS application pool info

            // `dumpIisAppPool` returns null, so this preference is always null here.
            Client.preferences.iisAppPool = dumpIisAppPool();

            #endregion    // Dump IIS application pool info
            #region Dump account custom buttons
            Client.preferences.customButton = getCustomButtons();
            #endregion  //Dump account custom buttons
            #region Dump account clParams
            // `clParams` is written only when at least one parameter exists; otherwise it stays
            // unset.
            if (clientParams.Count > 0)
            {
                if (Client.properties == null)
                {
                    Client.properties = new ClientProperties();
                }
                Client.properties.clParams = DumpAgent.DumpersFactory.ClientDumper.dumpClientParams(clientParams);
            }
            #endregion  // Dump account cl_params
            #region Dump account limits and permissions

            // Must come after the parameter load above, because the decomposition rule, the
            // overuse policy and the multiple-login permission are read from `clientParams`.
            dumpLimitsAndPermissions(limitsId, permId);

            #endregion   // Dump account limits and permissions
            #region Dump account skeleton folder
            // Configuration-only and mail-only dumps skip the skeleton folder.
            if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyMail)
            {
                //-------------------------------------------------------
                // Dump account.'skel'.
                // We copy account skeleton to this dump. 
                // It is because during deploy (restore) in PSA 9+ you 
                // will be unable to build account skel folder 
                // by the built-in PSA 9+ mechanism.
                // Finally restorer restores this dump to the 
                // account's home folder.
                //-------------------------------------------------------
                if (Directory.Exists(DumpEnv.GetAccountSkeletonDir(Client.id)))
                {
                    // The skeleton directory is added as relative content named "skel", with the
                    // result of `getContentOwner` used as both arguments.
                    addDirectoryToContent(getContentOwner(), CidType.relative,
                      DumpEnv.GetAccountSkeletonDir(Client.id), getContentOwner(), "skel");
                }
            }
            #endregion  // Dump account skeleton folder
            #region Dump account ip pool
            DumpEnv.addDebug("Dump account ip pool");
            List<Ip> ips = new List<Ip>();
            // `IPAddress.Parse` throws `FormatException` on a malformed address string, which ends
            // the dump.
            foreach (string ipAddress in PsaStructure.GetAccountIps(Client.name))
            {
                Ip ip = new Ip();
                ip.ipAddress = new CIpAddress(IPAddress.Parse(ipAddress));
                ip.ipType = new IpTypeEntity(PsaStructure.GetAccountIpType(Client.name, ipAddress));
                ips.Add(ip);
            }
            // An `IpPool` is always created, even for a client with no addresses; its `ip` list is
            // assigned only when at least one address was found.
            Client.ip_pool = new IpPool();
            if (ips.Count > 0)
            {
                Client.ip_pool.ip = ips;
            }
            #endregion  // Dump account ip pool
            #region Dump account domain templates
            DumpEnv.addDebug("Dump domain templates");
            this.dumpDomainTemplates();
            #endregion  // Dump account domain templates
            #region Dump account statistics
            // Traffic is read from the ClientsTraffic data filtered by client id.
            Client.traffic = dumpAccountTraffic();
            #endregion  // Dump account statistics
            #region Dump account domains
            this.dumpDomains();
            #endregion
            #region Dump account extras
            // Runs after domains, so an override of `dumpClientExtra` sees the domains already
            // filled in.
            dumpClientExtra();
            #endregion  // Dump account extras
            #region Dump extensions
            dumpExtensions(Client);
            #endregion
            #endregion     //Dump common account info
        }
        #endregion

        #region Method PSAClientObject.doClientDump.dumpIisAppPool
        private IEmbeddedElement<IisApplicationPool> dumpIisAppPool()
        {
            return null;
        }
        #endregion  //Dump IIS application pool info
        #region Method PSAClientObject.doClientDump.dumpLimitsAndPermissions

        /// <summary>
        /// Does nothing when the business model still needs an upgrade. Otherwise it creates
        /// `limitsAndPermissions` only when one of the ids is non-empty and not "0". For example,
        /// limitsId "0" with permId "12" enters the block. Because the limits check below tests
        /// only for empty, `getLimits` is then still called with "0".
        /// </summary>
        private void dumpLimitsAndPermissions(string limitsId, string permId)
        {            
            if (buisinessModelNeedsUpgrade())
            {
                return;
            }

            if ((!string.IsNullOrEmpty(limitsId) && limitsId != "0")
                || (!string.IsNullOrEmpty(permId) && permId != "0"))
            {
                DumpEnv.addDebug("Dump account limits and permissions");
                Client.limitsAndPermissions = new ClientLimitsAndPermissions();
                #region Dump limits
                if (!string.IsNullOrEmpty(limitsId))
                {
                    // The decomposition rule maps to the second argument: the value "oversell"
                    // gives "true", any other value gives "false", and a missing parameter gives
                    // null.
                    Client.limitsAndPermissions.limit
                        = getLimits(limitsId, clientParams.ContainsKey(PARAM_DECOMPOSITIONRULE) 
                        ? (clientParams[PARAM_DECOMPOSITIONRULE] == "oversell" ? "true" : "false") : null
					    , DumpAgent.DumpersFactory.OverusePolicyDumper.getOverusePolicy(clientParams));
                }

                #endregion   // Dump limits
                #region Dump account permissions
                var permissionList = new List<Permission>();
                if (!string.IsNullOrEmpty(permId))
                {
                    permissionList.AddRange(getPermissions(permId));
                }
                #region Dump account 'multiple-sessions' permission
                //We should add it here (as permission) because there is no other doaction with permissions, PG_1563.
                if (clientParams.ContainsKey(PARAM_MULTIPLY_LOGIN))
                {
                    // A `SilentException` from parsing is written as a debug message and that
                    // permission is left out; any other exception propagates.
                    try
                    {
                        permissionList.Add(
                            parsePermission("multiple-sessions", clientParams[PARAM_MULTIPLY_LOGIN]));
                    }
                    catch (SilentException silentException)
                    {
                        DumpEnv.addDebug(silentException.Message);
                    }
                }
                #endregion    // Dump account 'multiple-sessions' permission

                // The permission list is assigned only when it holds at least one entry, so an
                // empty one is never written.
                if (permissionList.Count > 0)
                {
                    Client.limitsAndPermissions.permission = permissionList;
                }
                #endregion   // Dump account permissions
            }
        }

        #endregion   // Dump account limits and permissions

        #region Method PSAClientObject.doClientDump.dumpClientExtra
        /// <summary>
        /// Embeds the client's home data first, then adds the vendor reference, subscription,
        /// users, roles, external id and APS bundle.
        /// </summary>
        protected virtual void dumpClientExtra()
        {
            // Dump user <personal files> if any
            //----------------------------------------------------------
            // Embed user home folder ('homedir' from ftp accounts).
            //----------------------------------------------------------
            getAndEmbedData(Client, CommonEnv.BackupObjectType.CLIENT, Client.id, Client.Name);

            #region ---- Dump account vendor reference
            // A separate query by login reads the vendor id; a missing row throws `BUException`
            // just as in `doClientDump`.
            using (PSASQLRecordSet rs = Db.query("select vendor_id from clients where `login` = '?'", Client.name))
            {
                if (!rs.next())
                {
                    throw new BUException(
                        string.Format("Could not found client '{0}' in the database!", Client.name));
                }
               
                var vendorInfo = getVendorInfo(rs["vendor_id"]);
                // Empty tuple parts are turned into null, so an unset vendor GUID or login is
                // stored as null rather than "".
                Client.vendor_guid = string.IsNullOrEmpty(vendorInfo.Item1) ? null : vendorInfo.Item1;
                Client.vendor_login = string.IsNullOrEmpty(vendorInfo.Item2) ? null : vendorInfo.Item2;
            }
            #endregion   // Dump account vendor reference
            #region ---- account subscription
            //----------------------------------------------------------
            // Dump subscription.
            //----------------------------------------------------------
            var clientSubscriptionDumpResults = DumpAgent.DumpersFactory.SubscriptionDumper.getSubscription(Client.id, "client");
            // The subscription preference is replaced only when the dumper returned a result;
            // otherwise it stays unset.
            if (clientSubscriptionDumpResults != null)
            {
                Client.preferences.subscription = clientSubscriptionDumpResults;
            }
            #endregion //---- account subscription
            #region Dump account users
            dumpUsers(Client, Client.name);
            #endregion  // Dump account users
            #region Dump account roles
            dumpRoles(Client, Client.name);
            #endregion  // Dump account roles
            #region Dump account external ID
            dumpExternalId();
            #endregion

            #region ---- dump account APS bundle
            var apsBundleDumper = new ApsBundleDumper(DumpAgent);
            // Reads `clientParams`, so it depends on `doClientDump` having loaded the parameters
            // before calling this method.
            Client.preferences.apsBundle = apsBundleDumper.dumpApsBundle(clientParams);
            #endregion //---- dump account APS bundle
        }
        #endregion
        #region Method PSAClientObject.dumpDomains
        /// <summary>
        /// A null or empty name list skips the domain dump. The `domains` element is set only when
        /// the agent returns at least one domain.
        /// </summary>
        private void dumpDomains()
        {
            if (m_domainNames != null && m_domainNames.Length > 0)
            {
                DumpEnv.addDebug("Dump account domains");
                List<Domain> domains = DumpAgent.doDumpDomains(m_domainNames, getContentOwner(), Client);
                if (domains.Count > 0)
                    Client.domains = new Domains() { domain = domains };
            }
        }
        #endregion
        #region Method PSAClientObject.getCustomButtons
        /// <summary>
        /// Returns the client-level custom buttons for this client id, passing null as the last
        /// argument.
        /// </summary>
        protected virtual List<Custombutton> getCustomButtons()
        {
            return DumpAgent.DumpersFactory.CustomButtonDumper.
                getCustomButtonsByOwner(Client, CustomButtonLevel.client,
                    Client.id, null);
        }
        #endregion
        #region Method PSAClientObject.dumpAccountTraffic
        /// <summary>
        /// Returns the traffic data for this client, using the `cl_id` condition with `Client.id`
        /// as the value.
        /// </summary>
        private string dumpAccountTraffic()
        {
            DumpEnv.addDebug("Dumping account statistics");
            return dumpTraffic("ClientsTraffic", "`cl_id` = ?", Client.id);
        }
        #endregion
        #region Method PSAClientObject.doClientDump.dumpExternalId
        /// <summary>
        /// Looks the client up by GUID. `externalId` is assigned only when a row exists and its
        /// value is non-empty; otherwise the property keeps its current value.
        /// </summary>
        protected void dumpExternalId()
        {
            using (PSASQLRecordSet rs = Db.query("SELECT external_id from clients where guid = '?'", Client.guid))
            {
                if (rs.next() && !string.IsNullOrEmpty(rs["external_id"]))
                {
                    Client.externalId = rs["external_id"];
                }
            }
        }
        #endregion

        #region Method PSAClientObject.doClientDump.buisinessModelNeedsUpgrade
        /// <summary>
        /// When this returns true, `dumpLimitsAndPermissions` returns before writing any limits or
        /// permissions.
        /// </summary>
        protected virtual bool buisinessModelNeedsUpgrade()
        {
            using (PSASQLRecordSet rs = Db.query("SELECT `val` FROM misc WHERE param = '?'", "buisiness_model_upgraded"))
            {
                // Returns true only if the misc row exists and its value does not equal "True"
                // ignoring case. A missing row or a "True" value gives false.
                return rs.next() && string.Compare(rs["val"], bool.TrueString, StringComparison.OrdinalIgnoreCase) != 0;
            }
        }
        #endregion

        #region Private Members
        /// <summary>
        /// The client object being filled; the same instance passed to the constructor is the one
        /// the dump writes into.
        /// </summary>
        private Client m_client;
        /// <summary>
        /// Domain names handed to `dumpDomains`; they may be null or empty, and in that case the
        /// domain dump is skipped.
        /// </summary>
        private string[] m_domainNames;
        /// <summary>
        /// Protected so a subclass can replace the client query; it must still return the columns
        /// `doClientDump` reads and accept the login as its parameter.
        /// </summary>
        protected string m_sqlSelectClientInfo;
        #endregion
    }
    #endregion
}
