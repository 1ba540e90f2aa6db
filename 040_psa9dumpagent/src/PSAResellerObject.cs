/*
 * Dumps a reseller account by running the inherited client dump on a Client built from the
 * Reseller, then copying the results back onto the Reseller. dump() scopes everything inside
 * BeginAccount/EndAccount: doClientDump fills the Client, assignClientToReseller moves its data
 * onto the Reseller, client templates are added, and the child clients named at construction are
 * dumped last. dumpClientExtra adds the vendor, subscription, users, roles, external id, APS
 * bundle, theme skin and descriptions. The Client and the Reseller are shared state across these
 * steps, so the order in dump() matters.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using psadumpschema;
using psadumpagent;
using System.Collections;
using System.Xml.Schema;
using psa9dumpagent.Dumpers;
using SubscriptionProperties = psa9dumpagent.Dumpers.SubscriptionProperties;

namespace psa9dumpagent
{
    /// <summary>
    /// Reseller variant of the client dumper: the base class works on a Client built from the
    /// reseller, and this class maps that result back.
    /// </summary>
    class PSAResellerObject : PSAClientObject
    {
        private Reseller m_reseller;
        /// <summary>
        /// Logins of the reseller's own clients, dumped after the reseller itself; may be null or
        /// empty.
        /// </summary>
        private string[] m_clientNames;

        /// <summary>
        /// Static because it runs inside the base constructor call, before this instance exists; it
        /// copies id, name and guid.
        /// </summary>
        private static Client createClientFromReseller(Reseller reseller)
        {
            Client client = new Client(reseller.id, reseller.name, reseller.guid);
            client.name = reseller.name;
            return client;
        }
        private Reseller Reseller { get { return m_reseller; } }

        public PSAResellerObject(Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames)
            : base(dumpAgent, owner, createClientFromReseller(reseller), domainNames)

        {
            m_reseller = reseller;
            m_clientNames = clientNames;
            // Replaces the client-info query so the row is matched by login and also carries the
            // account password and its type as passwd and passwd_type.
            m_sqlSelectClientInfo = "SELECT clients.*, accounts.password passwd, accounts.`type` passwd_type FROM clients LEFT OUTER JOIN accounts ON clients.account_id = accounts.id WHERE `login` = '?'";
        
            DumpAgent.FsCreator.RegistryResellerObjectPath(Reseller, Owner);
        }

        override protected void dumpClientExtra()
        {
            // Embeds extra data for the client-typed object under the Client's id and name.
            getAndEmbedData(Client, CommonEnv.BackupObjectType.client, Client.id, Client.Name);

            using (PSASQLRecordSet rs = Db.query("select vendor_id from clients where `login` = '?'", Client.name))
            {
                // A reseller with no matching clients row aborts with BUException instead of
                // dumping without vendor data.
                if (!rs.next())
                {
                    throw new BUException(string.Format("Could not found client '{0}' in the database!", Client.name));
                }

                Tuple<string, string> vendorInfo = getVendorInfo(rs["vendor_id"]);
                // An empty or missing vendor guid is stored as null rather than as an empty
                // string.
                Client.vendor_guid = string.IsNullOrEmpty(vendorInfo.Item1) ? null : vendorInfo.Item1;
            }

            Subscription subscription = DumpAgent.DumpersFactory.SubscriptionDumper.getSubscription(Client.id, "client");
            // A missing subscription leaves any value already in preferences unchanged.
            if (subscription != null)
            {
                Client.preferences.subscription = subscription;
            }

            dumpUsers(Client, Client.name);
            dumpRoles(Client, Client.name);
            dumpExternalId();
            // Dump ApsBundle. Filled in context of the reseller (while Client object also exists).
            // Query by client's (reseller) subscription
            IDictionary<string, string> dictParams = (new SubscriptionProperties(DumpAgent)).ByObjectId(Client.id, "client");
            Client.preferences.apsBundle = (new ApsBundleDumper(DumpAgent)).dumpApsBundle(dictParams);

            // The theme skin is dumped only when the client parameters contain it, and it is
            // attributed to the Reseller rather than the Client.
            if (clientParams.ContainsKey(PARAM_THEME_SKIN))
            {
                ThemeSkinDumper themeSkinDumer = new ThemeSkinDumper(DumpAgent);
                themeSkinDumer.dumpThemeSkin(clientParams[PARAM_THEME_SKIN], Reseller);
            }
            
            dumpDescriptions();
        }

        /// <summary>
        /// Dumped content belongs to the Reseller, not to the Client built from it.
        /// </summary>
        override protected Object getContentOwner()
        {
            return Reseller;
        }

        /// <summary>
        /// Copies the Client dump results onto the Reseller; it must run after doClientDump and
        /// before anything that reads Reseller.preferences.
        /// </summary>
        private void assignClientToReseller()
        {
            Reseller.contact = Client.contact;
            Reseller.crDate = Client.crDate;
            Reseller.domains = Client.domains;
            Reseller.guid = Client.guid;
            Reseller.id = Client.id;

            // limitsAndPermissions, type: limitsAndPermissions
            if (Client.limitsAndPermissions != null)
            {
                // Rebuilt as the reseller schema type, carrying only limit and permission.
                Reseller.limitsAndPermissions = new psadumpschema.ResellerLimitsAndPermissions();
                if (Client.limitsAndPermissions.limit != null)
                {
                    Reseller.limitsAndPermissions.limit = Client.limitsAndPermissions.limit;
                }

                if (Client.limitsAndPermissions.permission != null)
                {
                    Reseller.limitsAndPermissions.permission = Client.limitsAndPermissions.permission;
                }
            }

            Reseller.lockScreen = Client.lockScreen;
            Reseller.maxButtonLength = Client.maxButtonLength;
            Reseller.name = Client.name;
            Reseller.ip_pool = Client.ip_pool;

            // preferences
            if (Client.preferences != null)
            {
                // Keeps an existing preferences object, such as the one dumpDescriptions fills,
                // and adds the client's fields to it.
                if (Reseller.preferences == null)
                {
                    Reseller.preferences = new ResellerPreferences();
                }

                if (Client.preferences.customButton != null)
                {
                    Reseller.preferences.customButton = Client.preferences.customButton;
                }

                if (Client.preferences.domainTemplate != null)
                {
                    Reseller.preferences.domainTemplate = Client.preferences.domainTemplate;
                }

                if (Client.preferences.pinfo != null)
                {
                    Reseller.preferences.pinfo = Client.preferences.pinfo;
                }

                if (Client.preferences.iisAppPool != null)
                {
                    Reseller.preferences.iisAppPool = Client.preferences.iisAppPool;
                }

                // Unlike the fields above, the APS bundle is copied even when it is null.
                Reseller.preferences.apsBundle = Client.preferences.apsBundle;
            }

            // properties
            if (Client.properties != null)
            {
                if (Reseller.properties == null)
                {
                    Reseller.properties = new ResellerProperties();
                }

                if (Client.properties.password != null)
                {
                    Reseller.properties.password = Client.properties.password;
                }

                if (Client.properties.status != null)
                {
                    Reseller.properties.status = Client.properties.status;
                }

                if (Client.properties.clParams != null)
                {
                    Reseller.properties.clParams = Client.properties.clParams;
                }
            }

            Reseller.sappPool = Client.sappPool;
            Reseller.traffic = Client.traffic;
            Reseller.skin = Client.skin;

            Reseller.preferences.subscription = Client.preferences.subscription;

            Reseller.vendor_guid = Client.vendor_guid;

            Reseller.users = Client.users;
            Reseller.roles = Client.roles;

            Reseller.extensions = Client.extensions;

            Reseller.externalId = Client.externalId;
        }

        public override void dump()
        {
            // Pairs with EndAccount in the finally block, so the account scope closes even when a
            // step throws.
            DumpEnv.BeginAccount(Reseller.name);
            try
            {
                doClientDump();
                assignClientToReseller();
                // Set after assignClientToReseller, which copies the client's preferences onto the
                // Reseller.
                Reseller.preferences.clientTemplate = DumpAgent.DumpersFactory.TemplateDumper.getClientTemplates(Client.id);
                // Child clients are dumped last, once the reseller's own data is complete.
                dumpClients();
            }
            finally
            {
                DumpEnv.EndAccount(Reseller.name);
            }
        }

        override protected List<psadumpschema.Custombutton> getCustomButtons()
        {
            return DumpAgent.DumpersFactory.CustomButtonDumper.getCustomButtonsByOwner(Reseller, CustomButtonLevel.reseller, Reseller.id, null);
        }

        private void dumpClients()
        {
            // A null or empty name list produces no clients element; so does a dump that returns
            // no clients.
            if (m_clientNames != null && m_clientNames.Length > 0)
            {
                DumpEnv.addDebug("Dump account clients");
                List<Client> clients = DumpAgent.doDumpClients(m_clientNames, Reseller);
                if (clients.Count > 0)
                {
                    Reseller.clients = new Clients();
                    Reseller.clients.client = clients;
                }
            }
        }

        /// <summary>
        /// Collects descriptions for the reseller's direct clients and for domains owned by the
        /// reseller or by any of its clients. For example, with reseller id 5, client 7 whose
        /// parent_id is 5 and owns a.com, and reseller domain b.com, it yields entries for client
        /// 7, a.com and b.com. Any failure is reduced to a warning.
        /// </summary>
        private void dumpDescriptions()
        {
            try
            {
                DumpEnv.addDebug(string.Format("Dump description for reseller with id {0}", Reseller.id));

                List<Description> descriptions = new List<Description>();

                // Both queries alias their columns to name, description and type so that
                // createDescription can read either result set.
                using (PSASQLRecordSet rsClients = Db.query("SELECT login AS name, description, type FROM clients WHERE parent_id = ?", Reseller.id))
                {
                    while (rsClients.next())
                    {
                        descriptions.Add(createDescription(rsClients));
                    }
                }
                // The inner join keeps only domains whose owning client row exists; the reseller's
                // id is bound to both placeholders.
                using (PSASQLRecordSet rsDomains = Db.query(
                                            "SELECT name, resellerDescription AS description, 'domain' AS type FROM domains INNER JOIN clients ON domains.cl_id = clients.id WHERE domains.cl_id = ? OR clients.parent_id = ?", 
                                                Reseller.id, Reseller.id))
                {
                    while (rsDomains.next())
                    {
                        descriptions.Add(createDescription(rsDomains));
                    }
                }

                // Assigns a fresh preferences object that holds only these descriptions, replacing
                // any preferences object already on the Reseller.
                Reseller.preferences = new ResellerPreferences();
                Reseller.preferences.descriptions = new Descriptions();
                Reseller.preferences.descriptions.description = descriptions;
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to dump resellers descriptions", ex.Message);
            }
        }

        /// <summary>
        /// Builds one Description from the current row's aliased name, description and type
        /// columns.
        /// </summary>
        private Description createDescription(PSASQLRecordSet rs)
        {
            Description description = new Description(rs["description"]);
            description.objectName = rs["name"];
            description.objectType = rs["type"];

            return description;
        }
        /// <summary>
        /// Resellers never report that their business model needs an upgrade.
        /// </summary>
        override protected bool buisinessModelNeedsUpgrade()
        {
            return false;
        }
    }
}
