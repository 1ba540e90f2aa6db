/*
 * Finds the APS application instances of one domain's webspace and turns them into SappInstalled
 * objects for the backup. dump() first runs count queries to see whether any instances exist. If
 * so, it runs the aps API CLI call with the domain id and parses each sapp-installed element of
 * the XML output, grouping instances by vhost name. Parsing also records, per application registry
 * id, the backup archive path and the attributes of every linked database. dumpDomainSiteApp and
 * GetDatabaseIds only read what dump() gathered, so they return empty results until it has run;
 * dumpDomainSiteApp then dumps each linked database, tags it with the recorded attributes and
 * embeds the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using ixvarel;

using psadumpschema;
using Types=psadumpschema.Types;

using psadumpagent;

namespace psa9dumpagent
{
    internal class SiteAppDumpObject : VhostDumpObject
    {
        /// <summary>
        /// Instances grouped by the text of their vhost/name node. dump() fills it and dumpSiteApps
        /// and GetDatabaseIds read it, so a vhost without instances simply has no key.
        /// </summary>
        private Dictionary<string, List<SappInstalled>> m_apsInstances = new Dictionary<string, List<SappInstalled>>();
        /// <summary>
        /// Maps an application registry id to the backup-archive-file path given in the CLI output.
        /// addApscData adds one entry per parsed instance, and dumpSiteAppContent reads it when the
        /// archive is embedded.
        /// </summary>
        private Dictionary<string, string> m_aplicationApscDumps = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by application registry id and database id, so it holds one database description
        /// per database of each application.
        /// </summary>
        private Dictionary<string, SiteApplicationDatabaseInfo> m_databasesInfo = new Dictionary<string, SiteApplicationDatabaseInfo>();
        /// <summary>
        /// Typed reference to the site also passed to the base constructor; its id drives every
        /// query and the CLI call, its name every log message.
        /// </summary>
        private Site m_domain;

        /// <summary>
        /// Raw attribute values of one database element. GetAttribute yields an empty string for an
        /// absent attribute, which dumpApplicationDatabase treats as no override.
        /// </summary>
        private class SiteApplicationDatabaseInfo
        {
            public string apsRegistryId;
            public string user;
            public string dbExistent;
            public string dbUserExistent;
            public string prefix;
        }

        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain)
            : base(dumpAgent, domain)
        {
            m_domain = domain;
        }

        private Site Domain
        {
            get { return m_domain; }
        }
        
        /// <summary>
        /// Failures never leave this method. The outer handler covers the count queries, the CLI
        /// call and reader errors, and the inner one drops a single bad element with a warning so
        /// the remaining instances are still collected.
        /// </summary>
        public override void dump()
        {
            try
            {
                // When every count query reports zero, the CLI is not run and m_apsInstances stays
                // empty.
                if (!needToGetApsInfo())
                    return;

                string appsInfo = getApsInstancesDescription();
                using (StringReader sr = new StringReader(appsInfo))
                using (XmlReader reader = XmlReader.Create(sr))
                {
                    while (reader.Read())
                    {
                        try
                        {
                            if (reader.NodeType != XmlNodeType.Element || reader.Name != "sapp-installed")
                                continue;
                            // ReadSubtree limits the XPathDocument to this one element, so every
                            // path below that starts with sapp-installed/ refers to that element
                            // alone.
                            XPathDocument sappDoc = new XPathDocument(reader.ReadSubtree());
                            XPathNavigator nav = sappDoc.CreateNavigator();

                            // A node missing from one of the required paths makes parsing throw;
                            // the handler below then drops this instance and the loop goes on
                            // reading later elements.
                            SappInstalled app = parseApplicationInstanceInfo(nav);

                            // Two instances whose vhost/name holds the same site end up in one
                            // list under that name, in document order.
                            string webspaceDomain = nav.SelectSingleNode("sapp-installed/vhost/name").ToString();

                            if (!m_apsInstances.ContainsKey(webspaceDomain))
                            {
                                m_apsInstances.Add(webspaceDomain, new List<SappInstalled>());
                            }
                            m_apsInstances[webspaceDomain].Add(app);
                        }
                        catch (Exception e)
                        {
                            DumpEnv.addWarning("Unable to dump site applications on " + Domain.name, e.Message);
                            DumpEnv.addDebug("Unable to dump site applications on " + Domain.name, e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DumpEnv.addWarning("Unable to dump site applications on " + Domain.name, e.Message);
                DumpEnv.addDebug("Unable to dump site applications on " + Domain.name, e.ToString());
            }
        }

        /// <summary>
        /// Flattens the database ids of all instances on all vhosts without removing duplicates:
        /// two instances listing ids 3 and 3,5 give 3, 3, 5.
        /// </summary>
        public string[] GetDatabaseIds()
        {
            List<string> databaseIds = new List<string>();

            foreach (var sappInstalled in m_apsInstances.Values)
            {
                foreach (var sapp in sappInstalled)
                {
                    databaseIds.AddRange(sapp.databaseIds);
                }
            }

            return databaseIds.ToArray();
        }

        public List<SappInstalled> dumpDomainSiteApp(Phosting phosting, Site domain)
        {
            // Prefers the phosting of this object's own site, cast to Domain, and falls back to
            // the argument when that is null. The instances themselves are chosen by the name of
            // the domain argument.
            Phosting phostToProcess = ((Domain)Domain).phosting ?? phosting;
            return dumpSiteApps(phostToProcess, domain.guid, domain.name);
        }

        /// <summary>
        /// Reads the archive as bytes, stores it base64-encoded and deletes it even when reading
        /// fails. A missing file leaves apscData unset.
        /// </summary>
        private void dumpSiteAppContent(SappInstalled siteApp)
        {
            // The path was recorded by addApscData under the same registry id while the instance
            // was parsed.
            string path = m_aplicationApscDumps[siteApp.apsRegistryId.Value];

            if (File.Exists(path))
            {
                try
                {
                    siteApp.apscData = Convert.ToBase64String(File.ReadAllBytes(path));
                }
                finally
                {
                    FileUtils.TryDeleteFile(path);
                }
            }
        }

        /// <summary>
        /// Decides whether the CLI call is worth making: each SQL key runs with its parameter list,
        /// and the first positive COUNT returns true. A count that does not parse as an integer
        /// counts as zero.
        /// </summary>
        private bool needToGetApsInfo()
        {
            Dictionary<string, List<string>> sqlSelect;

            // In configuration-only mode the check looks only for applications bound to this
            // domain's databases; otherwise the hosting, subscription and subdomain queries are
            // used.
            if(DumpEnv.Params.ConfigurationOnly)
            {
                sqlSelect = getSqlSelectForSiteAppsWithDatabases();
            }
            else
            {
                sqlSelect = getSqlSelectForSiteApps();
            }

            foreach(var sqlAndParams in sqlSelect)
            {
                using (var result = Db.query(sqlAndParams.Key, sqlAndParams.Value.ToArray()))
                {
                    if(result.next())
                    {
                        int cnt;
                        Int32.TryParse((string) result[0], out cnt);
                        if(cnt > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Generates query to search application instances on domain.
        /// </summary>
        /// <returns>SQL statement</returns>
        private Dictionary<string, List<string>> getSqlSelectForSiteApps()
        {
            // Each key is a statement and its value the arguments for its ? marks, in order. The
            // domain id appears twice where both domains.id and domains.webspace_id are matched,
            // so sites belonging to this webspace are counted too.
            return new Dictionary<string, List<string>>
            {
                //domain apps and database apps
                { "SELECT COUNT(*) FROM apsResources INNER JOIN domains ON (apsResources.zalnotorId = domains.id OR apsResources.zalnotorId = domains.webspace_id) WHERE (apsResources.zalnotorType = 'hosting' OR apsResources.zalnotorType = 'subscription') AND (domains.id = ? OR domains.webspace_id = ?)", new List<string>{Domain.id, Domain.id}},
                //site apps 2.0
                { "SELECT COUNT(*) FROM apsResources INNER JOIN Subscriptions ON (apsResources.zalnotorId = Subscriptions.id AND Subscriptions.object_type = 'domain') WHERE apsResources.zalnotorType = 'subscription' AND Subscriptions.object_id = ?", new List<string>{Domain.id} },
                //subdomain apps
                { "SELECT COUNT(*) FROM apsResources INNER JOIN subdomains ON apsResources.zalnotorId = subdomains.id INNER JOIN domains ON (subdomains.dom_id = domains.id OR subdomains.dom_id = domains.webspace_id) WHERE (apsResources.zalnotorType = 'subdomain') AND (domains.id = ? OR domains.webspace_id = ?)", new List<string>{Domain.id, Domain.id}},
            };
        }

        /// <summary>
        /// Counts this domain's databases that are registered as APS resources of type db.
        /// </summary>
        private Dictionary<string, List<string>> getSqlSelectForSiteAppsWithDatabases()
        {
            return new Dictionary<string, List<string>>
            {
                { "SELECT COUNT(*) FROM data_bases INNER JOIN apsResources ON apsResources.zalnotorId = data_bases.`id` AND apsResources.zalnotorType = 'db' WHERE data_bases.dom_id = ?", new List<string>{Domain.id} },
            };
        }

        /// <summary>
        /// Builds one SappInstalled from a sapp-installed fragment. cache-id, sapp-version,
        /// sapp-release, sapp-ssl and an entry point's icon are optional and checked for null.
        /// Every other node read here is dereferenced directly, so its absence throws.
        /// </summary>
        private SappInstalled parseApplicationInstanceInfo(XPathNavigator sappInstalledNavigator)
        {
            SappInstalled ret = new SappInstalled();
            ret.sappSpec = new SappSpec();

            XPathNavigator navCacheId = sappInstalledNavigator.SelectSingleNode("sapp-installed/cache-id");
            if (navCacheId != null)
            {
                ret.cacheId = navCacheId.ToString();
            }

            XPathNavigator sappSpec = sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-spec");
            ret.sappSpec.sappName = sappSpec.SelectSingleNode("sapp-name").ToString();

            XPathNavigator navVersion = sappSpec.SelectSingleNode("sapp-version");
            if (navVersion != null)
            {
                ret.sappSpec.sappVersion = navVersion.ToString();
            }

            XPathNavigator navRelease = sappSpec.SelectSingleNode("sapp-release");
            if (navRelease != null)
            {
                ret.sappSpec.sappRelease = navRelease.ToString();
            }

            XPathNodeIterator sappParam = sappInstalledNavigator.Select("sapp-installed/sapp-param");

            List<SappParam> sappParams = new List<SappParam>();
            foreach (XPathNavigator param in sappParam)
            {
                SappParam currentParam = new SappParam();

                // Names and values are tagged as base64-encoded and keep the node text as read.
                currentParam.sappParamName = new Types.EncodingElementEntity(param.SelectSingleNode("sapp-param-name").ToString());
                currentParam.sappParamName.encoding = new Types.EncodingEntity(Types.Encoding.base64);

                currentParam.sappParamValue = new Types.EncodingElementEntity(param.SelectSingleNode("sapp-param-value").ToString());
                currentParam.sappParamValue.encoding = new Types.EncodingEntity(Types.Encoding.base64);
                
                sappParams.Add(currentParam);
            }
            ret.sappParam = sappParams;

            ret.databaseIds = new List<string>();

            foreach (XPathNavigator database in sappInstalledNavigator.Select("sapp-installed/database"))
            {
                // These ids, in document order, are what dumpSiteApps later passes to
                // dumpApplicationDatabase and what GetDatabaseIds returns.
                ret.databaseIds.Add(database.GetAttribute("id", database.GetNamespace(String.Empty)));
            }

            ret.sappInstalldir = new SappInstalldir();
            ret.sappInstalldir.sappPrefix = sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-installdir/sapp-prefix").ToString();

            // SSL is an empty marker element: if present the flag is set, if absent sappSsl stays
            // null.
            if (sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-installdir/sapp-ssl") != null)
            {
                ret.sappInstalldir.sappSsl = new Types.EmptyTypeEntity();
            }

            List<SappEntryPoint> entrypoints = new List<SappEntryPoint>();
            foreach (XPathNavigator entrypoint in sappInstalledNavigator.Select("sapp-installed/sapp-entry-point"))
            {
                SappEntryPoint point = new SappEntryPoint();
                
                point.label = entrypoint.SelectSingleNode("label").ToString();
                point.description = entrypoint.SelectSingleNode("description").ToString();

                point.hidden = new Types.CBoolean(entrypoint.SelectSingleNode("hidden").ToString());
                point.http = new Types.CBoolean(entrypoint.SelectSingleNode("http").ToString());

                XPathNavigator navIcon = entrypoint.SelectSingleNode("icon");
                if (navIcon != null)
                {
                    point.icon = navIcon.ToString();
                }

                // Each entry point must carry a permission node; its name and class attributes
                // become the permission code and class.
                XPathNavigator permission = entrypoint.SelectSingleNode("limits-and-permissions/permission");
                string ns = permission.GetNamespace(String.Empty);
                point.limitsAndPermissions = new SappLimitsAndPermissions
                                           {
                                               permission = new SappPermission
                                                            {
                                                                permissionCode = permission.GetAttribute("name", ns),
                                                                permissionClass = permission.GetAttribute("class", ns)
                                                            }
                                           };
                entrypoints.Add(point);
            }
            ret.entryPoint = entrypoints;

            var settings = new SAppPackageSettings
                           {
                               setting = new List<SAppPackageSetting>()
                           };

            foreach (XPathNavigator setting in sappInstalledNavigator.Select("sapp-installed/sapp-settings/setting"))
            {
                // Each setting gets a one-item value list taken from its first value node.
                settings.setting.Add(
                    new SAppPackageSetting
                    {
                        name = setting.SelectSingleNode("name").ToString(), 
                        value = new List<string> { setting.SelectSingleNode("value").ToString() }
                    }
                );
            }

            ret.settings = settings;

            // Must run after sappInstalldir is created above, because addApscData also sets
            // sappInstalldir.apsRegistryId.
            addApscData(sappInstalledNavigator, ret);

            return ret;
        }

        /// <summary>
        /// Returns the CLI's output text, which dump() parses as XML; an exception from the call
        /// reaches dump()'s outer handler.
        /// </summary>
        private string getApsInstancesDescription()
        {
            return DumpEnv.execApiCli("aps", new Dictionary<string, string>
            {
                { "--get-web-space-instances", Domain.id }
            }).OutputString;
        }

        /// <summary>
        /// Attaches dumped databases and archive content to the stored instances of one vhost and
        /// returns them; owner and ownerGuid go to the database dump. An unknown vhost gives an
        /// empty list. An exception stops the loop, logs a warning and returns only the instances
        /// finished so far.
        /// </summary>
        private List<SappInstalled> dumpSiteApps(object owner, string ownerGuid, string vhostName)
        {
            List<SappInstalled> installedAps = new List<SappInstalled>();

            try
            {
                DumpEnv.addDebug("Dumping site-apps for " + vhostName);
                if (!m_apsInstances.ContainsKey(vhostName))
                {
                    return installedAps;
                }

                DumpEnv.addDebug(m_apsInstances[vhostName].Count + " siteapps found");
                foreach (var sappInstance in m_apsInstances[vhostName])
                {
                    List<Database> databases = new List<Database>();
                    foreach (var dbId in sappInstance.databaseIds)
                    {
                        // Databases whose dump returns null are left out, so an instance listing
                        // ids 3 and 5, where 5 yields null, keeps only database 3.
                        Database db = dumpApplicationDatabase(owner, ownerGuid, dbId, sappInstance);
                        if (null != db)
                            databases.Add(db);
                    }
                    sappInstance.database = databases;

                    dumpSiteAppContent(sappInstance);

                    installedAps.Add(sappInstance);
                }
            }
            catch (Exception e)
            {
                DumpEnv.addDebug("Unable to dump site application at " + vhostName, e.ToString());
                DumpEnv.addWarning("Unable to dump site application at " + vhostName, e.Message);
            }

            return installedAps;
        }

        /// <summary>
        /// Dumps one database through the base class and overlays what the CLI reported for it
        /// under this application. A null dump result is passed on as null.
        /// </summary>
        private Database dumpApplicationDatabase(object contentOwner, string ownerGuid, string dbId, SappInstalled siteApp)
        {
            DumpEnv.addDebug("Fill db " + dbId);
            Database currentDb = doDumpDatabase(contentOwner, ownerGuid, dbId);
            if (null == currentDb)
            {
                return null;
            }
            // Each database of the application gets its own description.
            var databaseInfo = m_databasesInfo[siteApp.apsRegistryId.Value + "\0" + dbId];
            currentDb.apsRegistryId = new Types.ApsRegistryId(databaseInfo.apsRegistryId);
            // dbExistent and prefix are copied only when the attribute was present and non-empty;
            // otherwise the values from doDumpDatabase stay.
            if (!String.IsNullOrEmpty(databaseInfo.dbExistent))
            {
                currentDb.dbExistent = databaseInfo.dbExistent;
            }

            if (!String.IsNullOrEmpty(databaseInfo.prefix))
            {
                currentDb.prefix = databaseInfo.prefix;
            }

            // check that this currentDb is defined in the sappInstance datbase section
            string user = databaseInfo.user;

            // Every user whose name matches the recorded user, ignoring case, gets the registry id
            // and the optional existence flag; other users are left as dumped.
            foreach (DbUser currentDbUser in currentDb.dbuser)
            {
                if (String.Compare(currentDbUser.name, user, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    currentDbUser.apsRegistryId = new Types.ApsRegistryId(databaseInfo.apsRegistryId);
                    
                    if (!String.IsNullOrEmpty(databaseInfo.dbUserExistent))
                    {
                        currentDbUser.dbUserExistent = databaseInfo.dbUserExistent;
                    }
                }
            }

            return currentDb;
        }

        /// <summary>
        /// Reads the identifiers and database links of an instance and registers them in the shared
        /// dictionaries. The backup-archive-file node and both aps-registry-id nodes are required.
        /// A registry id seen earlier makes the Add below throw, so a repeated instance is dropped
        /// by dump()'s handler.
        /// </summary>
        private void addApscData(XPathNavigator sappInstalledNavigator, SappInstalled application)
        {
            application.apsRegistryId = new Types.ApsRegistryId(sappInstalledNavigator.SelectSingleNode("sapp-installed/aps-registry-id").ToString());
            
            var pkgIdNode = sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-spec/sapp-package-id");
            if (pkgIdNode != null)
            {
                application.sappSpec.sappPackageId = pkgIdNode.ToString();
            }

            m_aplicationApscDumps.Add(
                application.apsRegistryId.Value,
                sappInstalledNavigator.SelectSingleNode("sapp-installed/backup-archive-file").ToString());

            application.sappInstalldir.apsRegistryId = new Types.ApsRegistryId(sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-installdir/aps-registry-id").ToString());

            string ns = sappInstalledNavigator.GetNamespace(String.Empty);

            foreach (XPathNavigator database in sappInstalledNavigator.Select("sapp-installed/database"))
            {
                string databaseId = database.GetAttribute("id", ns);
                DumpEnv.addDebug("Add info for db " + databaseId);
                SiteApplicationDatabaseInfo dbInfo = new SiteApplicationDatabaseInfo
                {
                    apsRegistryId = database.GetAttribute("aps-registry-id", ns),
                    user = database.GetAttribute("user", ns),
                    dbExistent = database.GetAttribute("db-existent", ns),
                    dbUserExistent = database.GetAttribute("db-user-existent", ns),
                    prefix = database.GetAttribute("prefix", ns)
                };

                // The same database id repeated under one application throws here on the duplicate
                // key.
                m_databasesInfo.Add(application.apsRegistryId.Value + "\0" + databaseId, dbInfo);
            }
            addApplicationContext(sappInstalledNavigator, application);
        }

        /// <summary>
        /// Requires a context node; its type attribute becomes the application context.
        /// </summary>
        private static void addApplicationContext(XPathNavigator sappInstalledNavigator, SappInstalled application)
        {
            var ns = sappInstalledNavigator.GetNamespace(String.Empty);
            var contextNode = sappInstalledNavigator.SelectSingleNode("sapp-installed/context");
            application.context = new SappContext(contextNode.GetAttribute("type", ns));
        }
    }
}
