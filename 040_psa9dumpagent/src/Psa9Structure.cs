/*
 * Builds an in-memory index of panel accounts, domains, webspaces, web roots, SMB users and roles
 * from the panel database, then answers account and domain lookups from it. The constructor loads
 * the webspace, web-root, user and role maps. Init must be called before any account or domain
 * query: it fills the client and domain maps, marks hosting and forwarding, and gives every domain
 * without an IP a fallback address. Lookups by login or domain name throw BUException when the key
 * is unknown. GetDomains, GetAdminDomains and GetAllDomains return only names that are keys of the
 * webspace map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using psadumpagent;
using ixvarel.Logger;
using psa9dumpagent.Dumpers;
using welratix.idna;


namespace psa9dumpagent
{
    public class Psa9Structure : PsaStructure
    {
        /// <summary>
        /// Values are parsed case-insensitively by name from the clients.type column in Init, so
        /// renaming a member breaks parsing of existing rows.
        /// </summary>
        protected enum ClienDataType : byte
        {
            admin,
            client,
            reseller
        }

        /// <summary>
        /// Parsed by name from ip_pool.type. GetAccountIpType returns the member name, and Init's
        /// IP fallback compares it with the string "shared", so these names must stay as they are.
        /// </summary>
        protected enum IpType : byte
        {
            shared,
            exclusive,
            auxiliary
        }

        /// <summary>
        /// Per-login account record. ips maps each pool address to its type. domains holds display
        /// names of domains whose cl_id is this account's id.
        /// </summary>
        protected sealed class ClienData
        {
            public readonly List<string> domains = new List<string>();
            public readonly Dictionary<string, IpType> ips = new Dictionary<string, IpType>();
            public string id;
            public string parentId;
            public string guid;
            public ClienDataType type;
        }
        
        /// <summary>
        /// Per-domain record keyed by display name. ascName is the domains.name column. ips is
        /// replaced by fillDataFromHostingQuery and, if still empty, filled once by the fallback in
        /// Init.
        /// </summary>
        protected sealed class DomainData
        {
            public List<string> ips = new List<string>();
            public string id;
            public string parentId;
            public string guid;
            public string ownerId;
            public string ascName;
            public bool hasHosting;
            public bool hasForwarding;
        }
        
        #region Variables

        Psa9DumpAgent m_dumpAgent;
        private string m_adminLogin;
        /// <summary>
        /// Webspace display name → display names of the other domains in it. A webspace's own name
        /// is a key but never in its own list.
        /// </summary>
        private Dictionary<string, List<string>> m_webspaceSites = new Dictionary<string, List<string>>();
        /// <summary>
        /// Site or subdomain display name → normalized web-root path from loadWwwRoots.
        /// </summary>
        private Dictionary<string, string> m_wwwRoots = new Dictionary<string, string>();
        /// <summary>
        /// Owner client login → SMB user logins.
        /// </summary>
        private Dictionary<string, List<string>> m_users = new Dictionary<string,List<string>>();
        /// <summary>
        /// Owner client login → (role id → role name), holding only roles that are not built in.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_roles = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Login → account record. Filled only by Init, so every getClienData call before Init
        /// throws.
        /// </summary>
        private Dictionary<string, ClienData> m_clientData = new Dictionary<string, ClienData>();
        /// <summary>
        /// Parent id → child logins, one entry per result row, so a child listed with several pool
        /// IPs appears that many times.
        /// </summary>
        private readonly Dictionary<string, List<string>> m_clientChilds = new Dictionary<string, List<string>>();
        /// <summary>
        /// Account id → login. GetAccountNameFromId indexes it directly and throws
        /// KeyNotFoundException for an unknown id.
        /// </summary>
        private readonly Dictionary<string, string> m_clientIds = new Dictionary<string, string>();

        /// <summary>
        /// Domain display name → domain record, filled by Init. Keys are display names, not the
        /// ascName column.
        /// </summary>
        private Dictionary<string, DomainData> m_domainData = new Dictionary<string, DomainData>();
        /// <summary>
        /// Domain id → display name, the reverse of m_domainData.
        /// </summary>
        private readonly Dictionary<string, string> m_domainIds = new Dictionary<string, string>();

        #endregion Variables

        #region Constructors

        /// <summary>
        /// Runs the four loaders, each issuing one query on Env.db. Client and domain data are
        /// still empty at this point, and only Init fills them.
        /// </summary>
        public Psa9Structure(Psa9DumpAgent dumpAgent)
            : base((CommonEnv)dumpAgent.DumpEnv)
        {
            m_dumpAgent = dumpAgent;
            loadWebspaces();
            loadWwwRoots();
            loadUsers();
            loadRoles();
        }

        #endregion Constructors

        #region PsaStructure

        /// <summary>
        /// Exact, case-sensitive lookup by login. It throws BUException instead of returning null,
        /// so every public account query fails loudly on an unknown login.
        /// </summary>
        private ClienData getClienData(string login)
        {
            if (m_clientData.ContainsKey(login))
                return m_clientData[login];
            else
                throw new BUException(string.Format("Unknown client login '{0}'", login));
        }

        /// <summary>
        /// Tries the exact name, then the Idn.ToUnicode form, then the Idn.ToAscii form as keys. It
        /// then scans all keys comparing case-insensitively against both converted forms. For
        /// example, "Shop.test" with only "shop.test" stored is still found by the scan even if the
        /// conversions keep the case. If nothing matches it throws BUException.
        /// </summary>
        protected DomainData getDomainData(string domainName)
        {
            if (m_domainData.ContainsKey(domainName))
                return m_domainData[domainName];
                
            string unicodeDomainName = Idn.ToUnicode(domainName);
            if (m_domainData.ContainsKey(unicodeDomainName))
                return m_domainData[unicodeDomainName];

            string asciiDomainName = Idn.ToAscii(domainName);
            if (m_domainData.ContainsKey(asciiDomainName))
                return m_domainData[asciiDomainName];

            // The linear scan costs one pass over all domains per miss, and the first key that
            // matches wins.
            foreach (string domain in m_domainData.Keys)
            {
                if (string.Compare(domain, asciiDomainName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return m_domainData[domain];

                if (string.Compare(domain, unicodeDomainName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return m_domainData[domain];
            }
            
            throw new BUException(string.Format("Unknown domain name '{0}'", domainName));
        }
        
        /// <summary>
        /// Selects logins whose type is reseller. An empty list is returned before Init runs.
        /// </summary>
        public override string[] GetResellers()
        {
            List<string> resellers = new List<string>();
            foreach (string login in m_clientData.Keys)
            {
                if (m_clientData[login].type == ClienDataType.reseller)
                    resellers.Add(login);
            }
            return resellers.ToArray();
        }
        
        /// <summary>
        /// An id goes to missedIds when it is unknown or belongs to a non-reseller. Both outputs
        /// keep input order, and duplicate ids are reported each time.
        /// </summary>
        public override string[] GetResellersFromId(string[] ids, out string[] missedIds)
        {
            List<string> foundResellers = new List<string>();
            List<string> missedResellersIds = new List<string>();
            
            foreach (string id in ids)
            {
                if (m_clientIds.ContainsKey(id) && m_clientData[m_clientIds[id]].type == ClienDataType.reseller)
                    foundResellers.Add(m_clientIds[id]);
                else
                    missedResellersIds.Add(id);
            }
            missedIds = missedResellersIds.ToArray();
            return foundResellers.ToArray();
        }
        
        /// <summary>
        /// Direct children only: a client whose parentId equals the owner's id. Resellers under the
        /// owner are not included. An unknown ownerLogin throws from GetAccountId.
        /// </summary>
        public override string[] GetClients(string ownerLogin)
        {
            string ownerId = GetAccountId(ownerLogin);
            
            List<string> foundClients = new List<string>();
            foreach (string login in m_clientData.Keys)
            {
                if (m_clientData[login].type == ClienDataType.client && m_clientData[login].parentId == ownerId)
                    foundClients.Add(login);
            }
            return foundClients.ToArray();
        }
        
        /// <summary>
        /// Same split as GetResellersFromId, but the match condition is the client type.
        /// </summary>
        public override string[] GetClientsFromId(string[] ids, out string[] missedIds)
        {
            List<string> foundClients = new List<string>();
            List<string> missedClientIds = new List<string>();
            
            foreach (string id in ids)
            {
                if (m_clientIds.ContainsKey(id) && m_clientData[m_clientIds[id]].type == ClienDataType.client)
                    foundClients.Add(m_clientIds[id]);
                else
                    missedClientIds.Add(id);
            }
            missedIds = missedClientIds.ToArray();
            return foundClients.ToArray();
        }
        
        public override string GetAccountNameFromId(string accountId)
        {
            return m_clientIds[accountId];
        }
        
        public override string GetAccountParentId(string accountLogin)
        {
            return getClienData(accountLogin).parentId;
        }

        public override bool IsAdmin(string accountLogin)
        {
            return (getClienData(accountLogin).type == ClienDataType.admin);
        }

        public override bool IsClient(string accountLogin)
        {
            return (getClienData(accountLogin).type == ClienDataType.client);
        }

        public override bool IsReseller(string accountLogin)
        {
            return (getClienData(accountLogin).type == ClienDataType.reseller);
        }

        /// <summary>
        /// Filters the owner's domain list down to webspace names, so sites inside a webspace are
        /// left out.
        /// </summary>
        public override string[] GetDomains(string ownerLogin)
        {
            return extractWebspacesFromDomainsList(getClienData(ownerLogin).domains).ToArray();
        }
        
        /// <summary>
        /// Maps any domain id to its display name, webspaces and sites alike, unlike GetDomains.
        /// Ids that are not found are returned through missedIds.
        /// </summary>
        public override string[] GetDomainsFromId(string[] ids, out string[] missedIds)
        {
            List<string> foundClients = new List<string>();
            List<string> missedClientIds = new List<string>();
            
            foreach (string id in ids)
            {
                if (m_domainIds.ContainsKey(id))
                    foundClients.Add(m_domainIds[id]);
                else
                    missedClientIds.Add(id);
            }
            missedIds = missedClientIds.ToArray();
            return foundClients.ToArray();
        }

        /// <summary>
        /// The lookup goes through getDomainData, so IDN and case variants of the name resolve too.
        /// </summary>
        public override string GetDomainId(string domainName)
        {
            return getDomainData(domainName).id;
        }
        
        public string GetDomainParentId(string domainName)
        {
            return getDomainData(domainName).parentId;
        }

        public override string GetDomainAscName(string domainName)
        {
            return getDomainData(domainName).ascName;
        }
        
        /// <summary>
        /// Uses the login of the last admin-type row Init read. Before Init, or with no admin row,
        /// getClienData receives null.
        /// </summary>
        public override string GetAdminId()
        {
            return getClienData(m_adminLogin).id;
        }
        
        public override string GetAdminGuid()
        {
            return getClienData(m_adminLogin).guid;
        }

        /// <summary>
        /// Reads the "FullHostName" entry from the server settings dumper's misc settings, not from
        /// the clients data.
        /// </summary>
        public override string GetAdminName()
        {
            return m_dumpAgent.DumpersFactory.ServerSettingsDumper.MiscSettings["FullHostName"];
        }

        public override string[] GetAdminClients()
        {
            return GetClients(m_adminLogin);
        }
        
        public override string[] GetAdminDomains()
        {
            return GetDomains(m_adminLogin);
        }

        /// <summary>
        /// Copies every login known to Init, of all three types.
        /// </summary>
        public override string[] GetAllAccounts()
        {
            string[] res = new string[m_clientData.Keys.Count];
            m_clientData.Keys.CopyTo(res, 0);
            return res;
        }

        /// <summary>
        /// Only domains that are webspace keys are returned, regardless of owner.
        /// </summary>
        public override string[] GetAllDomains()
        {
            return extractWebspacesFromDomainsList(new List<string>(m_domainIds.Values)).ToArray();
        }
        
        public override string GetAccountGuid(string accountLogin)
        {
            return getClienData(accountLogin).guid;
        }

        public override string GetAccountId(string accountLogin)
        {
            return getClienData(accountLogin).id;
        }

        public override string GetDomainGuid(string domainName)
        {
            return getDomainData(domainName).guid;
        }
        
        /// <summary>
        /// Copies the keys of the account's IP map. Pool IPs of duplicate login rows were merged
        /// into one record in Init.
        /// </summary>
        public override string[] GetAccountIps(string accountLogin)
        {
            string[] ips = new string[getClienData(accountLogin).ips.Keys.Count];
            getClienData(accountLogin).ips.Keys.CopyTo(ips, 0);
            return ips;
        }
        
        /// <summary>
        /// Returns the IpType member name, for example "shared", or null when the account has no
        /// such IP. An unknown login throws.
        /// </summary>
        public override string GetAccountIpType(string accountLogin, string ipAddress)
        {
            if (getClienData(accountLogin).ips.ContainsKey(ipAddress))
                return getClienData(accountLogin).ips[ipAddress].ToString();

            return null;
        }

        /// <summary>
        /// A name that is not a webspace key returns a new empty list. Otherwise it returns the
        /// domain record's live list, so changes by the caller alter the stored data.
        /// </summary>
        public override IList<string> GetDomainIps(string domainName)
        {
            Logger.Debug("GetDomainIps: " + domainName);
            if (!m_webspaceSites.ContainsKey(domainName))
            {
                return new List<string>();
            }
            return getDomainData(domainName).ips;
        }

        public override string GetDomainOwnerId(string domainName)
        {
            return getDomainData(domainName).ownerId;
        }

        /// <summary>
        /// Lists the vrt_hst domains whose webspace_id is this domain's id. With ascName true it
        /// returns domains.name, otherwise displayName.
        /// </summary>
        public override IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName)
        {
            List<string> res = new List<string>();
            using (PSASQLRecordSet rs = Env.db.query(@"SELECT `name`, `displayName` from `domains` where `webspace_id` = ? and `htype` = 'vrt_hst'", getDomainData(domainName).id))
            {
                while (rs.next())
                {
                    res.Add(ascName ? rs["name"] : rs["displayName"]);
                }
            }
            return res;
        }

        /// <summary>
        /// A vhost is returned when its error-docs parameter is 'true' and either its name is the
        /// ASCII name of a selected domain or its webspace is a selected domain. The Select is
        /// deferred, so name lookups run inside the loop, and an unknown selected domain throws
        /// there.
        /// </summary>
        public override List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains)
        {
            var selectedDomainsAscName = selectedDomains.Select(d => GetDomainAscName(d));
            var result = new List<string>();
            using (var rs = Env.db.query(@"SELECT name, webspace_id FROM domains INNER JOIN dom_param ON id = dom_id WHERE param = 'apacheErrorDocs' AND val = 'true'"))
            {
                while (rs.next())
                    if (selectedDomainsAscName.Contains(rs["name"]) || selectedDomains.Any((d) => GetDomainId(d) == rs["webspace_id"]))
                        result.Add(rs["name"]);
            }
            return result;
        }

        /// <summary>
        /// True only if the domain was last marked by the hosting query and not by the forwarding
        /// query. The forwarding pass runs second and sets both flags, so a domain matched by both
        /// counts as forwarding.
        /// </summary>
        public override bool IsDomainManagableByWebSrvMng(string domainName)
        {
            var data = getDomainData(domainName);
            return data.hasHosting && !data.hasForwarding;
        }

        #endregion PsaStructure
        #region Operations

        /// <summary>
        /// Must run after construction and before account or domain queries. Client rows come first
        /// because the domain loop and the IP fallback look owners up by id.
        /// </summary>
        public void Init()
        {
            // The left joins give one row per client and pool IP, or one row with a null IP when
            // the client has no pool. Clients with an empty login are excluded.
            using (PSASQLRecordSet rs = Env.db.query(@"SELECT c.`id`, c.`login`, ip_addresses.`ip_address`, c.`type`, c.`parent_id`, ip_pool.`type` as `ip_type`, c.`guid` FROM (clients c LEFT JOIN ip_pool ON c.`pool_id` = ip_pool.`id`) LEFT JOIN ip_addresses ON ip_pool.`ip_address_id` = ip_addresses.`id`" + 

"WHERE c.`login` <> \'\'"))
            {
                while (rs.next())
                {
                    string id = rs[0];
                    string login = rs[1];
                    string parentId = rs[4];

                    // Each row overwrites the id → login entry. Repeated rows for one client write
                    // the same value.
                    m_clientIds[id] = login;

                    ClienData clientData;
                    // Only the first row for a login builds the record, so type, parent and guid
                    // come from that row. An unknown type string makes Enum.Parse throw and stops
                    // Init.
                    if (!m_clientData.ContainsKey(login))
                    {
                        clientData = new ClienData {
                            id = id,
                            type = (ClienDataType)Enum.Parse(typeof(ClienDataType), rs[3], true),
                            parentId = parentId,
                            guid = rs[6]
                        };
                        m_clientData.Add(login, clientData);

                        if (clientData.type == ClienDataType.admin)
                        {
                            m_adminLogin = login;
                        }
                    }
                    else
                    {
                        //неожиданное событие - такого не должно быть вообще
                        clientData = m_clientData[login];
                    }

                    // Runs for every row, duplicates included. A client with no parent gets
                    // whatever parent_id the row holds as its key.
                    if (!m_clientChilds.ContainsKey(parentId))
                    {
                        m_clientChilds.Add(parentId, new List<string>());
                    }
                    m_clientChilds[parentId].Add(login);

                    // Rows without an IP add nothing. Repeated IPs overwrite the type stored for
                    // that address.
                    string ip = rs[2];
                    if (ip != null && ip != string.Empty)
                    {
                        clientData.ips[ip] = (IpType)Enum.Parse(typeof(IpType), rs[5], true);
                    }
                }
            }

            // Reads only domains owned by clients with a non-empty login. A repeated display name
            // makes Add throw.
            using (PSASQLRecordSet rs = Env.db.query(@"select d.`id`, d.`displayName`, d.`cl_id`, d.`guid`, d.`name`, d.`parentDomainId` FROM domains d, clients c WHERE d.`cl_id` = c.`id` AND c.`login` <> ''"))
            {
                while (rs.next())
                {
                    string domainName = rs[1];

                    DomainData domData = new DomainData();
                    domData.id = rs[0];
                    // An empty or "0" parentDomainId both become null, so callers need test only
                    // for null.
                    domData.parentId = string.IsNullOrEmpty(rs[5]) || (rs[5] == "0") ? null : rs[5];
                    domData.guid = rs[3];					
                    domData.ownerId = rs[2];
                    domData.ascName = rs[4];

                    m_domainData.Add(domainName, domData);
                    m_domainIds.Add(domData.id, domainName);

                    // The domain is attached to its owner's list only when the owner id was loaded
                    // by the client query.
                    if (m_clientIds.ContainsKey(domData.ownerId))
                    {
                        m_clientData[m_clientIds[domData.ownerId]].domains.Add(domainName);
                    }
                }
            }

            // Order matters: forwarding runs after hosting, so its flags and IPs replace those set
            // by the hosting pass for the same domain.
            fillPhysicalHostingInfo();
            fillForwardingInfo();
            
            //IP нет в psa >= 9.2, берем на хостинге или ставим IP аккаунта
            foreach (string domain in m_domainData.Keys)
	        {
                // Only domains whose IP list is still empty after the hosting passes get a
                // fallback address.
                DomainData data = m_domainData[domain];
                if (data.ips.Count <= 0)
                {
                    string ip = null;
                    // Throws KeyNotFoundException if the owner id was not loaded, which the client
                    // query's join normally prevents.
                    string ownerLogin = GetAccountNameFromId(data.ownerId);
                    foreach (string account_ip in GetAccountIps(ownerLogin))
                    {
                        if (GetAccountIpType(ownerLogin, account_ip) == "shared")
                        {
                            ip = account_ip;
                            break;
                        }
                        if (string.IsNullOrEmpty(ip))
                            ip = account_ip;
                    }
                    // When the owner has no IPs at all, the first row of an A-record query on the
                    // domain's DNS zone is tried.
                    if (string.IsNullOrEmpty(ip))
                    {
                        using (PSASQLRecordSet rs = Env.db.query("SELECT `dns_recs`.`val` FROM `dns_recs`, `domains` WHERE `domains`.`dns_zone_id` = `dns_recs`.`dns_zone_id` AND `domains`.`id` = ? AND `dns_recs`.`type` = 'A' AND `dns_recs`.`host` = '?'", data.id, data.ascName + "."))
                        {
                            if (rs.next())
                                ip = rs[0];
                        }
                    }
                    // If no source gives an address, the list stays empty.
                    if (!string.IsNullOrEmpty(ip))
                        data.ips.Add(ip);
                }
	        }
        }

        /// <summary>
        /// Marks each domain that has a hosting row as hosted and not forwarding, and loads its
        /// web-service IPs.
        /// </summary>
        private void fillPhysicalHostingInfo()
        {
            fillDataFromHostingQuery("select d.`displayName` FROM domains d, hosting h, clients c WHERE h.`dom_id` = d.`id` AND d.`cl_id` = c.`id` AND c.`login` <> ''", false);
        }
        
        /// <summary>
        /// Marks each domain that has a forwarding row, setting both hasHosting and hasForwarding,
        /// and reloads its IPs.
        /// </summary>
        private void fillForwardingInfo()
        {
            fillDataFromHostingQuery("select d.`displayName` FROM domains d, forwarding f, clients c WHERE f.`dom_id` = d.`id` AND d.`cl_id` = c.`id` AND c.`login` <> ''", true);
        }

        #endregion Operations

        /// <summary>
        /// An unknown name returns a new empty list. A known name returns the stored list itself,
        /// not a copy.
        /// </summary>
        public List<string> GetWebspaceSites(string webspaceName)
        {
            if (string.IsNullOrEmpty(webspaceName))
                throw new ArgumentNullException("webspaceName", "Argument contains null or empty string");

            if (!m_webspaceSites.ContainsKey(webspaceName))
                return new List<string>(0);
            return m_webspaceSites[webspaceName];
        }
        
        /// <summary>
        /// Returns null both when the site is itself a webspace and when no webspace lists it.
        /// Otherwise it returns the first webspace whose list contains the name, matched exactly
        /// and case-sensitively.
        /// </summary>
        public string GetSiteWebspace(string siteName)
        {
            if (string.IsNullOrEmpty(siteName))
                throw new ArgumentNullException("siteName", "Argument contains null or empty string");

            if (m_webspaceSites.ContainsKey(siteName))
                return null; //site is webspace
            
            foreach (string webspace in m_webspaceSites.Keys)
            {
                if (m_webspaceSites[webspace].Contains(siteName))
                    return webspace;
            }
            
            return null;
        }

        /// <summary>
        /// Unlike the other getters, a missing entry throws ArgumentException here instead of
        /// returning null.
        /// </summary>
        public string GetSiteWwwRoot(string siteName)
        {
            if (string.IsNullOrEmpty(siteName))
                throw new ArgumentException("Site name is null or empty string", "siteName");
            
            if (!m_wwwRoots.ContainsKey(siteName))
                throw new ArgumentException(string.Format("WWW root for {0} is not found", siteName), "siteName");
            
            return m_wwwRoots[siteName];
        }
        
        /// <summary>
        /// Returns null, not an empty list, for a client with no SMB users.
        /// </summary>
        public List<string> GetUsers(string clientName)
        {
            if (string.IsNullOrEmpty(clientName))
                throw new ArgumentException("Panel client is null or empty string", "clientName");
            
            if (!m_users.ContainsKey(clientName))
                return null;
            
            return m_users[clientName];
        }

        /// <summary>
        /// Returns null for a client without custom roles, otherwise the stored id → name map.
        /// </summary>
        public Dictionary<string, string> GetRoles(string clientName)
        {
            if (string.IsNullOrEmpty(clientName))
                throw new ArgumentException("Panel client is null or empty string", "clientName");
            
            if (!m_roles.ContainsKey(clientName))
                return null;
            
            return m_roles[clientName];
        }
        
        #region Service

        /// <summary>
        /// Keeps input order and drops every name that is not a webspace key.
        /// </summary>
        private List<string> extractWebspacesFromDomainsList(IList<string> domains)
        {
            List<string> res = new List<string>();
            foreach (string domain in domains)
            {
                if (m_webspaceSites.ContainsKey(domain))
                    res.Add(domain);
            }
            return res;
        }
        
        /// <summary>
        /// The self-join pairs each domain with its webspace's display name. When webspace_id has
        /// no match, webspaceName is null and the domain is treated as its own webspace.
        /// </summary>
        private void loadWebspaces()
        {
            using (PSASQLRecordSet rs = Env.db.query(@"SELECT ws.displayName, d.displayName FROM domains AS d LEFT JOIN domains AS ws ON d.webspace_id = ws.id"))
            {
                while (rs.next())
                {
                    string webspaceName = rs[0];
                    string domain = rs[1];
                    
                    // Example: a row (null, "a.test") makes "a.test" a key with an empty list, and
                    // a later row ("a.test", "b.test") adds "b.test" to it.
                    if (string.IsNullOrEmpty(webspaceName))
                        webspaceName = domain;
                    
                    if (!m_webspaceSites.ContainsKey(webspaceName))
                        m_webspaceSites.Add(webspaceName, new List<string>());
                    // This keeps a webspace out of its own list, which GetSiteWebspace relies on
                    // to return null for webspaces.
                    if (domain != webspaceName)
                        m_webspaceSites[webspaceName].Add(domain);
                }
            }
        }
        
        private void loadWwwRoots()
        {
            using (PSASQLRecordSet rs = Env.db.query(@"SELECT domains.displayName, hosting.www_root FROM hosting INNER JOIN domains ON hosting.dom_id = domains.id"))
            {
                while (rs.next())
                {
                    // Forward slashes become the system's separator, and leading or trailing
                    // backslashes and spaces and a trailing separator are trimmed, so "C:/vhosts/a/"
                    // is stored as "C:\vhosts\a" (and "/vhosts/a/" as "/vhosts/a" here).
                    // Add throws if a display name repeats.
                    m_wwwRoots.Add(rs[0], rs[1].Replace('/', Path.DirectorySeparatorChar).Trim(new char[] { '\\', ' ' }).TrimEnd(Path.DirectorySeparatorChar));
                }
            }
            // Subdomain keys are the subdomain and parent display names joined by a dot: "blog"
            // and "a.test" give "blog.a.test". The path gets the same normalization as above, and
            // a key that repeats a site name makes Add throw.
            using (PSASQLRecordSet rs = Env.db.query(@"SELECT subdomains.displayName, domains.displayName, subdomains.www_root FROM subdomains INNER JOIN domains ON subdomains.dom_id = domains.id"))
            {
                while (rs.next())
                {
                    m_wwwRoots.Add(rs[0] + '.' + rs[1], rs[2].Replace('/', Path.DirectorySeparatorChar).Trim(new char[] { '\\', ' ' }).TrimEnd(Path.DirectorySeparatorChar));
                }
            }
        }
        
        /// <summary>
        /// Each row adds one SMB user login to the list of the owning client's login. Owners with
        /// no users get no entry.
        /// </summary>
        private void loadUsers()
        {
            using (PSASQLRecordSet rs = Env.db.query(@"SELECT smb_users.login, clients.login AS owner FROM smb_users , clients WHERE smb_users.ownerId = clients.id"))
            {
                while (rs.next())
                {
                    string client = rs["owner"];
                    if (!m_users.ContainsKey(client))
                        m_users.Add(client, new List<string>());
                    m_users[client].Add(rs["login"]);
                }
            }
        }
        
        private void loadRoles()
        {
            using (PSASQLRecordSet rs = Env.db.query(@"SELECT clients.login, smb_roles.id, smb_roles.name FROM smb_roles, clients WHERE smb_roles.ownerId = clients.id AND smb_roles.isBuiltIn = 0"))
            {
                while (rs.next())
                {
                    string client = rs["login"];
                    if (!m_roles.ContainsKey(client))
                        m_roles.Add(client, new Dictionary<string, string>());
                    // Role ids are the dictionary keys, so a repeated id under one client makes
                    // Add throw.
                    m_roles[client].Add(rs["id"], rs["name"]);
                }
            }
        }
        
        /// <summary>
        /// For each returned display name, getDomainData must succeed or BUException stops Init.
        /// The query's first column must be a domain display name.
        /// </summary>
        private void fillDataFromHostingQuery(string query, bool hasForwarding)
        {
            using (PSASQLRecordSet rs = Env.db.query(query))
            {
                while (rs.next())
                {
                    DomainData data = getDomainData(rs[0]);
                    data.hasHosting = true;
                    // Both passes set hasHosting true, so after the forwarding pass a forwarding
                    // domain has both flags set.
                    data.hasForwarding = hasForwarding;
                    
                    // Replaces the IP list with the web-service IPs from a new IpDumper for this
                    // domain id. An empty result leaves the domain to the fallback in Init.
                    data.ips = new IpDumper(m_dumpAgent).GetServiceIps(data.id, psadumpschema.Types.ServiceType.web);
                }
            }
        }

        #endregion
    }
}
