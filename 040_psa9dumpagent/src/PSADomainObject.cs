/*
 * Turns one hosting subscription, or one site inside a webspace, into backup schema objects. It
 * reads the panel database, the dom_param values and the subscription properties, fills the Site
 * object step by step, and adds file content through the content builder. dump() wraps the work in
 * BeginDomain/EndDomain and can suspend the domain around it; doDomainDump then fills properties,
 * certificates, mail, domain user, databases, hosting, DNS, aliases and extras in a fixed order.
 * Later steps read state that earlier steps set: domainParams, m_subscriptionProperties,
 * Domain.certificates and the cached site application object. When a webspace is given (isSite),
 * many steps return early or skip parts meant only for subscriptions. embedData later merges
 * scheduled tasks and database user ACLs and privileges from an XML document into objects that
 * were already built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Legacy.Advapi32;
using psa9dumpagent.Dumpers;
using psacommon;
using psadumpagent;
using psadumpschema;
using Types = psadumpschema.Types;
using User = Legacy.Advapi32.User;
using SubscriptionProperties = psa9dumpagent.Dumpers.SubscriptionProperties;

namespace psa9dumpagent
{
    using ixvarel;

    #region PSADomainObject - dump domain and webspace

    /// <summary>
    /// Describes domain object and dumps domain component.
    /// </summary>
    class PSADomainObject : VhostDumpObject
    {
        #region private data
        // general domain hosting parameters
        private const string PARAM_SITE_BUILDER_SITE_ID = "site_builder_site_id";
        /// <summary>
        /// Webspace that owns this object when it is dumped as a site. It is set only by the
        /// protected constructor and stays null for a subscription, which is exactly what isSite
        /// tests.
        /// </summary>
        protected readonly Domain m_webspace;
        /// <summary>
        /// Rows of dom_param for this domain, read near the start of doDomainDump before any step
        /// that needs them. A repeated key keeps the last row read. Locale, permissions, log
        /// rotation, webstat, error docs, certificates and more are looked up here, and
        /// dumpDomainParams writes every entry into the backup.
        /// </summary>
        private Dictionary<string, string> domainParams = new Dictionary<string, string>();
        /// <summary>
        /// Subscription properties of this domain, loaded first in doDomainDump. limitsId,
        /// permissionsId and phpSettingsId are looked up here, and the default DB server and
        /// overuse policy dumpers receive the whole map, so all of those must run after the load.
        /// </summary>
        private IDictionary<string, string> m_subscriptionProperties;
        /// <summary>
        /// Created and dumped on the first call of getDomainSiteApp, then reused. Database ids,
        /// installed applications and every SiteDumpObject built in dumpSites therefore share one
        /// instance.
        /// </summary>
        private SiteAppDumpObject m_siteApp;
        /// <summary>
        /// The schema object being filled. Both constructors set it right after the base
        /// constructor, and all steps write into it through the Domain property.
        /// </summary>
        private Site m_domain;
        /// <summary>
        /// True only when a non-null webspace was passed to the protected constructor, that is,
        /// when this object dumps a site rather than a subscription.
        /// </summary>
        private bool isSite
        {
            get { return this.m_webspace != null; }
        }
        /// <summary>
        /// Backing field for DomainRootDir; it stays null until the first read.
        /// </summary>
        private string m_domainRootDir;
        #endregion

        private Dictionary<string, bool> m_dbServerLocationsCache = new Dictionary<string, bool>();

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the PSADomainObject
        /// </summary>
        protected PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace)
            : base(dumpAgent, owner)
        {
            // m_domain can only be assigned after the base constructor has stored the owner,
            // because getOwnerGuid on the next line is resolved from that owner.
            this.m_domain = site;
            this.m_domain.ownerGuid = this.getOwnerGuid();
            
            // A non-null webspace switches every isSite check in this class to site behaviour.
            this.m_webspace = webspace;
            // Registers where the site's files go in the backup, keyed by the site, its webspace
            // and the owner, before any content is added for it.
            this.DumpAgent.FsCreator.RegistrySiteObjectPath(site, webspace, this.Owner);
        }

        /// <summary>
        /// Initializes a new instance of the PSADomainObject
        /// </summary>
        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site domain)
            : this(dumpAgent, owner)
        {
            // The public constructor reaches the base constructor through the private one, so
            // m_webspace keeps its default null value and the object is treated as a subscription.
            this.m_domain = domain;
            this.m_domain.ownerGuid = this.getOwnerGuid();
            
            // Reads m_domain through the Domain property, so the registration has to follow the
            // assignment above.
            this.DumpAgent.FsCreator.RegistryDomainObjectPath(this.Domain, this.Owner);
        }


        /// <summary>
        /// Only forwards to the base constructor. The public constructor uses it to set up the base
        /// without receiving or touching a webspace.
        /// </summary>
        private PSADomainObject(Psa9DumpAgent dumpAgent, object owner)
            : base(dumpAgent, owner)
        {
            
        }
        #endregion

        /// <summary>
        /// Runs the whole domain dump between BeginDomain and EndDomain. With the suspend parameter
        /// set, the domain is suspended before the work and unsuspended in the finally block, so a
        /// failed dump still re-enables it. Statistics are reported only when doDomainDump returns
        /// normally, because that call sits after the finally block instead of inside it.
        /// </summary>
        public override void dump()
        {
            this.DumpEnv.BeginDomain(this.Domain.name);

            if (this.DumpEnv.Params.m_suspend)
            {
                // Suspending happens before the try, so an exception thrown here skips the finally
                // block and leaves EndDomain uncalled.
                this.DumpAgent.suspendDomain(Domain.name);
            }

            try
            {
                this.doDomainDump();

            }
            finally
            {
                // Waits for mail content saving before unsuspending and closing the domain,
                // whether doDomainDump finished or threw.
                this.DumpAgent.WaitForMailContentSave();

                if (this.DumpEnv.Params.m_suspend)
                {
                    this.DumpAgent.unsuspendDomain();
                }

                // EndDomain is the last step in finally, so it runs after the unsuspend on both
                // the success path and the failure path.
                this.DumpEnv.EndDomain(this.Domain.name);
            }
            // Compares packed content sizes with the disk usage that the panel recorded; this
            // needs the cids that doDomainDump attached.
            this.ReportDomainStatistics();
        }

        #region protected properties
        protected Site Domain
        {
            get
            {
                return this.m_domain;
            }
        }
        #endregion

        #region private properties

        /// <summary>
        /// Resolves the owner's id by runtime type, checking Client, Reseller and Admin in that
        /// order. Any other owner type throws a BUException naming the domain and the type.
        /// dumpDomainIp uses this id to find the owner's account name.
        /// </summary>
        private string OwnerId
        {
            get
            {
                if (this.Owner is Client)
                {
                    return ((Client)this.Owner).id;
                }

                if (this.Owner is Reseller)
                {
                    return ((Reseller)this.Owner).id;
                }

                if (this.Owner is Admin)
                {
                    return ((Admin)this.Owner).id;
                }

                throw new BUException(String.Format("Invalid domain '{0}' owner type '{1}'",
                    this.Domain.name, this.Owner.GetType()));
            }
        }

        /// <summary>
        /// Lazily asks DumpEnv for the domain root directory by domain name and caches it. A null
        /// answer is not cached, so the lookup repeats on the next read.
        /// </summary>
        private string DomainRootDir
        {
            get
            {
                if (this.m_domainRootDir == null)
                {
                    this.m_domainRootDir = this.DumpEnv.getDomainRootDir(this.Domain.name);
                }
                return this.m_domainRootDir;
            }
        }
        #endregion

        /// <summary>
        /// Reads disk_usage for this domain id. Column 0 is httpdocs plus httpsdocs, column 1 is
        /// the two database columns, and column 2 is mailboxes. Each is parsed with Int64.Parse and
        /// passed to the matching report method together with the packed size of the content
        /// already added. No row means nothing is reported, and every returned row is reported. A
        /// non-numeric or null column makes Int64.Parse throw, and nothing in this method catches
        /// it.
        /// </summary>
        private void ReportDomainStatistics()
        {
            using (
                var rs =
                    this.Db.query(
                        "SELECT httpdocs + httpsdocs, mysql_dbases + mssql_dbases, mailboxes FROM disk_usage WHERE dom_id = ?",
                        this.Domain.id)
                )
            {
                while (rs.next())
                {
                    this.reportVhostStatistics(Int64.Parse(rs[0]));
                    this.reportDbStatistics(Int64.Parse(rs[1]));
                    this.reportMailStatistics(Int64.Parse(rs[2]));
                }
            }
        }

        /// <summary>
        /// Sites return at once, so only a subscription's own phosting is measured. Only cids of
        /// type httpdocs count toward the packed size. Example: cids of type httpdocs with files of
        /// 100 and 50 bytes plus a logs cid of 7 bytes give 150.
        /// </summary>
        private void reportVhostStatistics(long vhostSize)
        {
            if (this.isSite)
            {
                return;
            }

            // The cast to Domain is safe here because isSite is false, and in that case the object
            // came from the public constructor.
            var phosting = ((Domain) this.Domain).phosting;
            if ((null == phosting) || (null == phosting.content))
            {
                return;
            }

            var packedSize = this.getContentPackedSize(phosting.content.cid, (int) Types.CidType.httpdocs);

            this.DumpEnv.Statistics.AddVhostStatistics(packedSize, vhostSize);
        }

        /// <summary>
        /// Sums the content files of every database that has content, over any cid type, since -1
        /// turns the type filter off. Statistics are added only when the sum is non-zero, so a
        /// domain whose databases carry no content adds no database entry.
        /// </summary>
        private void reportDbStatistics(long dbSize)
        {
            if ((this.Domain.databases == null) || (this.Domain.databases.database == null))
            {
                return;
            }

            long packedSize = 0;
            foreach (Database dbase in this.Domain.databases.database)
            {
                if (dbase.content != null)
                {
                    packedSize += this.getContentPackedSize(dbase.content.cid, -1);
                }
            }

            if (packedSize != 0)
            {
                this.DumpEnv.Statistics.AddDbStatistics(packedSize, dbSize);
            }
        }

        /// <summary>
        /// Measures all mail system cids, any type, including the spam filter content and the
        /// domain key cid when they were added.
        /// </summary>
        private void reportMailStatistics(long mailSize)
        {
            if ((this.Domain.mailsystem == null) || this.Domain.mailsystem.content == null)
            {
                return; // no mail system content to account
            }

            var packedSize = this.getContentPackedSize(this.Domain.mailsystem.content.cid, -1);

            this.DumpEnv.Statistics.AddMailStatistics(packedSize, mailSize);
        }

        /// <summary>
        /// Adds up file sizes over the given cids. includeFilter -1 accepts every cid; any other
        /// value must equal the integer value of the cid's type. Example: cids of type httpdocs
        /// (files 100, 50) and logs (file 7) give 150 with the httpdocs filter and 157 with -1. An
        /// empty list gives 0. A null size or type would throw when .Value is read.
        /// </summary>
        private long getContentPackedSize(List<Cid> cids, int includeFilter)
        {
            long size = 0;
            foreach (var cid in cids)
            {
                // if no type-filter OR type-filter matched
                if ((includeFilter == -1) || ((int) cid.type.Value == includeFilter))
                {
                    // then increase size
                    size += cid.ContentFile.Sum(file => file.size.Value);
                }
            }

            return size;
        }

        /// <summary>
        /// Fills the Site object in an order the steps depend on. Subscription properties and
        /// dom_param come first because limits, permissions, locale and hosting read them.
        /// Certificates come before mail and hosting, which match certificate ids through
        /// GetCertificates. Mail, domain user, databases and hosting follow, then DNS, aliases and
        /// traffic. The extras are last, and only their non-fatal failures are turned into
        /// warnings.
        /// </summary>
        private void doDomainDump()
        {
            // Loads the subscription properties of the object with this id and type "domain".
            // DumpLimits, DumpPermissions, getDomainLimitsCollectionId and dumpDomainExtra all
            // read this map.
            this.m_subscriptionProperties = new SubscriptionProperties(this.DumpAgent)
                .ByObjectId(this.Domain.id, "domain");

            // Replaces any earlier preferences, properties and limits with fresh objects. Later
            // steps write into them without null checks, for example DumpLimits setting
            // limitsAndPermissions.limit.
            this.Domain.preferences = new DomainPreferences();
            this.Domain.properties = new DomainProperties();
            this.Domain.limitsAndPermissions = new DomainLimitsAndPermissions();

            this.DumpEnv.addDebug("Dump domain preferences");

            // additional info
            string htype = null;    // hosting type
            // These locals carry columns of the domains row past the using block. dns_zone_id is
            // used for the DNS zone, the certificate ids decide whether certificates are dumped,
            // and htype selects the hosting kind.
            string dns_zone_id = null;
            string certRepoId = null;   // certificates repository record id
            string parentDomainId = null;
            string parentDomainCertRepoId = null;

            // One query reads this domain's row by ascName and, through a left join on
            // parentDomainId, the parent's certificate repository id. A domain without a matching
            // parent still returns its row, with the joined column NULL.
            using (PSASQLRecordSet rs = this.Db.query("SELECT d.`cr_date`, " +
                "d.`status`, d.`htype`, d.`dns_zone_id`, d.`cert_rep_id`, d.`parentDomainId`, pd.`cert_rep_id` AS parent_cert_rep_id " +
                "FROM `domains` d " +
                "LEFT OUTER JOIN `domains` pd ON d.`parentDomainId` = pd.`id` " +
                "WHERE d.`name` = '?'", this.Domain.ascName))
            {
                // A missing domains row throws BUException. No handler in doDomainDump catches it,
                // so it leaves through dump(), whose finally block still unsuspends and ends the
                // domain.
                if (!rs.next())
                {
                    throw new BUException(String.Format("Could not found domain '{0}' in the database!", this.Domain.ascName));
                }

                // added on date
                this.Domain.crDate = this.getDateFromValue(rs["cr_date"]);

                // status - not disabled by default
                this.Domain.properties.status = this.createStatus(rs["status"]);

                // Copied out while the record set is open; the values are read much later in this
                // method.
                htype = rs["htype"];
                dns_zone_id = rs["dns_zone_id"];
                certRepoId = rs["cert_rep_id"];
                parentDomainId = rs["parentDomainId"];
                parentDomainCertRepoId = rs["parent_cert_rep_id"];
            }

            //additional vhost parameters
            using (PSASQLRecordSet rs = this.Db.query("SELECT `param`, `val` FROM `dom_param` WHERE `dom_id` = ?", this.Domain.id))
            {
                while (rs.next())
                {
                    // Column 0 is the parameter name and column 1 its value. A duplicate name
                    // overwrites the earlier value.
                    this.domainParams[rs[0]] = rs[1];
                }
            }

            // default domain
            if (this.isDefaultDomain(this.Domain.id))
            {
                // The default-domain flag is an empty element whose presence alone carries the
                // meaning.
                this.Domain.preferences.defaultDomain = new Types.EmptyTypeEntity();
            }

            // property IP addresses
            this.Domain.properties.ip = PsaStructure.GetDomainIps(this.Domain.name).Select(this.dumpDomainIp).ToList();

            // property limits
            this.DumpLimits();

            // Zero-value <parentDomainId> doesn't mean that this domain is autonomous.
            // So we should compare certificates repositories in order to figure out that subscription isn't 
            // subdomain.
            if (!this.DumpEnv.OnlyDatabase)
            {
                // Certificates are dumped unless the domain shares its parent's certificate
                // repository. Example: parentDomainId "0" or empty means dump. Parent "17" with
                // parent repository "5" and own repository "5" means skip, certificates stay null
                // and GetCertificates yields an empty list. Own repository "8" means dump. In
                // database-only mode certificates are never dumped.
                if ((string.IsNullOrEmpty(parentDomainId)) || ("0" == parentDomainId) || (parentDomainCertRepoId != certRepoId))
                {
                    // Subdomain is autonomous.
                    // Or subdomain is mirroring parent.
                    // Anyway it has to have certificates.
                    this.Domain.certificates = this.dumpCertificates(certRepoId);
                }
            }

            // mail systems
            if ((!this.DumpEnv.OnlyHosting) && (!this.DumpEnv.OnlyDatabase))
            {
                // BeginMailNamesDump and EndMailNamesDump form a pair. After a normal run End is
                // called with true; after a non-fatal exception it is called with false and the
                // original exception is rethrown. BUFatalException is rethrown before that,
                // without the false call.
                try
                {
                    // The Mailsystem has to exist before BeginMailNamesDump, which receives it
                    // together with the domain and the webspace.
                    this.Domain.mailsystem = new Mailsystem();

                    this.DumpAgent.BeginMailNamesDump(
                        this.Domain.mailsystem, this.Domain, this.GetWebspace());

                    this.dumpMailSystem(this.Domain.mailsystem);

                    this.DumpAgent.EndMailNamesDump(true);

                    // Mail lists are dumped after EndMailNamesDump(true), yet still inside the
                    // try, so a failure here also reaches the catch block below.
                    this.Domain.maillists = this.dumpMailLists();
                }
                catch (BUFatalException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // An error from EndMailNamesDump(false) is only recorded through
                    // ignoreException, so the rethrow below still raises the exception that
                    // started the cleanup.
                    try
                    {
                        this.DumpAgent.EndMailNamesDump(false);
                    }
                    catch (Exception endMailDumpException)
                    {
                        this.DumpEnv.ignoreException(endMailDumpException);
                    }

                    throw;
                }
            }

            // domain admin user
            this.DumpEnv.addDebug("Dump domain user settings");
            // Runs in every dump mode. A missing dom_level_usrs row leaves domainuser null.
            this.Domain.domainuser = this.dumpDomainUser();

            // databases
            if (!this.DumpEnv.OnlyMail)
            {
                // Skipped only in mail-only mode. Sites return from dumpDatabases at once.
                this.dumpDatabases();
            }

            // hosting
            this.dumpHosting(htype);

            // DNS, www detection, aliases and traffic belong to full and hosting-only dumps;
            // mail-only and database-only dumps skip them.
            if (!this.DumpEnv.OnlyMail && !this.DumpEnv.OnlyDatabase)
            {
                // general properties
                // dns zone
                if (!String.IsNullOrEmpty(dns_zone_id))
                {
                    // An empty or null zone id leaves dnsZone unset, and the www check below then
                    // finds nothing to scan.
                    this.Domain.properties.dnsZone = this.dumpDnsZone(dns_zone_id);
                }

                // Dump WWW record:
                if (this.Domain.properties.dnsZone != null && this.Domain.properties.dnsZone.dnsrec != null)
                {
                    string wwwPattern = String.Format("www.{0}.", Domain.name);

                    // Compare www-records with "www.<domainName>."
                    foreach (DnsRec dnsRec in this.Domain.properties.dnsZone.dnsrec)
                    {
                        if (dnsRec.type != null && dnsRec.type.Value == Types.DnsRecType.a &&
                            String.Compare(dnsRec.src, wwwPattern, true) == 0)
                        {
                            this.Domain.www = new Types.CBoolean(true);
                            break;
                        }
                    }
                }

                // domain aliases
                this.Domain.preferences.domainAlias = this.dumpDomainAlias();

                // traffic
                this.Domain.traffic = this.dumpDomainTraffic();
            }

            // Failures in the extras, other than BUFatalException, become a debug entry and a
            // warning, so dumpExtensions below still runs.
            try
            {
                this.dumpDomainExtra();
            }
            catch (BUFatalException)
            {
                throw;
            }
            catch (Exception e)
            {
                this.DumpEnv.addDebug("Unable to backup domain extra settings", e.ToString());
                this.DumpEnv.addWarning("Unable to backup domain extra settings", e.Message);
            }

            // Outside every handler in this method, so any exception from extensions leaves
            // doDomainDump.
            this.dumpExtensions(this.Domain);
        }

        /// <summary>
        /// Returns the owning webspace for a site and the domain itself for a subscription.
        /// BeginMailNamesDump receives this value.
        /// </summary>
        private Site GetWebspace()
        {
            return this.m_webspace ?? this.m_domain;
        }

        /// <summary>
        /// Null when the subscription has no limitsId property. DumpLimits then skips limits
        /// entirely.
        /// </summary>
        private string getDomainLimitsCollectionId()
        {
            if (!this.m_subscriptionProperties.ContainsKey("limitsId"))
            {
                return null;
            }

            return this.m_subscriptionProperties["limitsId"];
        }

        /// <summary>
        /// Builds one Ip entry per domain address. IPAddress.Parse throws FormatException for a
        /// malformed string, and the Select in doDomainDump does not catch it. The IP type comes
        /// from the owner's account by name. A null type becomes IpType.none; any other string is
        /// parsed as an IpType member name ignoring case, and a name that is no member throws
        /// ArgumentException.
        /// </summary>
        private Ip dumpDomainIp(string domainIp)
        {
            var ip = new Ip();

            ip.ipAddress = new Types.CIpAddress(IPAddress.Parse(domainIp));

            var dumpedIpType = PsaStructure.GetAccountIpType(
                PsaStructure.GetAccountNameFromId(this.OwnerId), domainIp);

            var dumpedType = dumpedIpType == null
                ? Types.IpType.none
                : (Types.IpType) Enum.Parse(typeof (Types.IpType), dumpedIpType, true);

            ip.ipType = new Types.IpTypeEntity(dumpedType);

            return ip;
        }

        /// <summary>
        /// Picks one of two hosting paths. A mail-only dump of a subscription that has webspace
        /// sites builds a minimal DomainPhosting holding just the system user and the dumped sites.
        /// Full and hosting-only dumps instead switch on the hosting type. Database-only dumps, and
        /// sites in mail-only mode, match neither branch and dump no hosting.
        /// </summary>
        private void dumpHosting(string hostingType)
        {
            this.DumpEnv.CheckProgramTerminated();

            if (!this.isSite && this.DumpEnv.OnlyMail
                && PsaStructure.GetWebspaceSites(Domain.name).Count > 0)
            {
                // No row in hosting means this subscription has no physical hosting, and no
                // phosting object is created.
                using (PSASQLRecordSet rs = Db.query("SELECT * FROM hosting WHERE dom_id = ?", Domain.id))
                {
                    if (!rs.next())
                    {
                        return; // no hosting
                    }

                    var domainPhosting = new DomainPhosting();

                    // The phosting object's path is registered before the system user and sites
                    // are dumped into it.
                    DumpAgent.FsCreator.RegistryPhostingObjectPath(domainPhosting, Domain.id, Domain);

                    domainPhosting.preferences = new PhostingPreferences();
                    domainPhosting.preferences.sysuser = this.dumpSysUser(rs["sys_user_id"], Domain.name);

                    // dumpSites waits for pending mail content and dumps every webspace site
                    // through SiteDumpObject.
                    domainPhosting.sites = this.dumpSites();

                    ((Domain)Domain).phosting = domainPhosting;
                }
            }
            else if (!this.DumpEnv.OnlyMail && !this.DumpEnv.OnlyDatabase)
            {
                this.DumpEnv.addDebug("Dump hosting settings");

                try
                {
                    // std_fwd fills shostingObject, frm_fwd fills fhostingObject and vrt_hst fills
                    // phosting. Any other value, null included, dumps no hosting.
                    switch (hostingType)
                    {
                        case "std_fwd":
                            this.dumpShosting();
                            break;
                        case "frm_fwd":
                            this.dumpFhosting();
                            break;
                        case "vrt_hst":
                            this.dumpPhosting();
                            break;
                    }
                }
                catch (BUFatalException)
                {
                    // Fatal errors stop the dump. Anything else is reported as a debug entry plus
                    // a warning, and the dump continues.
                    throw;
                }
                catch (Exception ex)
                {
                    this.DumpEnv.addDebug("Cannot dump domain hosting settings", ex.ToString());
                    this.DumpEnv.addWarning("Cannot dump domain hosting settings", ex.Message);
                }
            }
        }

        #region domain extra
        /// <summary>
        /// Dumps the settings that follow the main services: vendor info, subscription,
        /// permissions, external id, webspace status, plan items, APS bundle, PHP settings, default
        /// DB servers, domain parameters, description and icp. It is virtual, so a derived class
        /// may replace it. doDomainDump turns a non-fatal exception from here into a warning, which
        /// skips whatever steps come after the failing one.
        /// </summary>
        protected virtual void dumpDomainExtra()
        {
            this.DumpEnv.CheckProgramTerminated();

            // A missing domains row throws BUException. The handler around this call in
            // doDomainDump logs it as a warning unless it is fatal.
            using (PSASQLRecordSet rs = this.Db.query("SELECT vendor_id FROM `domains` WHERE `name` = '?'", this.Domain.ascName))
            {
                if (!rs.next())
                {
                    throw new BUException(String.Format("Could not found domain '{0}' in the database!", this.Domain.ascName));
                }

                // Dump additional info about webspace of domain.
                if (PsaStructure.GetSiteWebspace(this.Domain.name) == null)
                {
                    // Vendor info is read only when this domain is not a site of some webspace. An
                    // empty guid or login is stored as null.
                    Tuple<string, string> vendorInfo = getVendorInfo(rs["vendor_id"]);
                    this.Domain.vendor_guid = String.IsNullOrEmpty(vendorInfo.Item1) ? null : vendorInfo.Item1;
                    this.Domain.vendor_login = String.IsNullOrEmpty(vendorInfo.Item2) ? null : vendorInfo.Item2;
                }
            }

            psadumpschema.Subscription subscription = this.DumpAgent.DumpersFactory.SubscriptionDumper.
                getSubscription(Domain.id, "domain");
            
            // Assigned only when a subscription was found, so a null result leaves the preference
            // unset.
            if (subscription != null)
            {
                this.Domain.preferences.subscription = subscription;
            }

            // domain or webspace limits and permissions
            this.DumpPermissions();

            // external id
            this.dumpExternalId();

            // webspace status - has to be under 'object.properties' element
            this.dumpWebspaceStatus();

            // domain itself only
            if (!this.isSite)
            {
                // The owner name is resolved in two steps: the domain's owner id, then that
                // account's name.
                this.Domain.ownerName = this.DumpEnv.PsaStructure.GetAccountNameFromId(
                        this.DumpEnv.PsaStructure.GetDomainOwnerId(this.Domain.name));

                var props = new SubscriptionProperties(this.DumpAgent).ByObjectId(
                    this.Domain.id, "domain");

                var planItemDumper = this.DumpAgent.DumpersFactory.PlanItemsDumper;
                // Plan items follow the order of PlanItemNames. A name is copied only when the
                // subscription properties contain it, so unknown or absent items are skipped
                // without a warning.
                var itemNames = planItemDumper.PlanItemNames;

                var planItems = new List<Types.TemplatePlanItem>();
                foreach (var itemName in itemNames)
                {
                    if (props.ContainsKey(itemName))
                    {
                        planItems.Add(new Types.TemplatePlanItem(itemName, props[itemName]));
                    }
                }

                this.Domain.preferences.templatePlanItem = planItems;

                var apsBundleDumper = new ApsBundleDumper(this.DumpAgent);
                // The APS bundle dumper reads from the same freshly loaded subscription properties
                // as the plan items.
                this.Domain.preferences.apsBundle = apsBundleDumper.dumpApsBundle(props);

                // Subscription-level PHP settings come from the phpSettingsId subscription
                // property. The phosting-level PHP settings in dumpPhosting<T> come from the
                // dom_param key of the same name instead.
                if (this.m_subscriptionProperties.ContainsKey("phpSettingsId"))
                {
                    var phpSettingsDumper = new PhpSettingsDumper(this.DumpAgent);
                    ((Domain)this.Domain).phpSettings = phpSettingsDumper.DumpSettings(
                        this.m_subscriptionProperties["phpSettingsId"]);
                }

                // Asks for extra data of this site object, passing its ascName twice and the SITE
                // object type.
                this.getAndEmbedData(this.Domain, CommonEnv.BackupObjectType.SITE,
                    this.Domain.ascName, this.Domain.ascName);
            }

            try
            {
                // Only defaults without credentials are dumped. Every exception from this block, a
                // fatal one included, goes to onError with the domain name instead of leaving this
                // method here.
                this.Domain.preferences.defualtDbServers =
                    new DefaultDbServersDumper(DumpAgent).getDefaultsWithoutCredentials(this.m_subscriptionProperties);
            }
            catch (Exception e)
            {
                this.DumpEnv.onError(
                    string.Format("Unable to backup default DB servers for subscription {0}",
                    this.Domain.name), e);
            }

            // Runs after the steps above, so every dom_param row read at the start is written out
            // even when no other step used it.
            this.dumpDomainParams();

            // description
            this.DumpEnv.addDebug("Dump domain description");
            // The description is read by a separate query. A missing row throws BUException and
            // skips the icp step below.
            using (PSASQLRecordSet rs = this.Db.query("SELECT description FROM `domains` WHERE `name` = '?'", this.Domain.ascName))
            {
                if (!rs.next())
                {
                    throw new BUException(String.Format("Could not found domain '{0}' in the database!", this.Domain.ascName));
                }

                // Descriptions always holds exactly one entry, built from the column value as
                // returned.
                this.Domain.preferences.descriptions = new Descriptions
                {
                    description = new List<Description>
                    {
                        new Description(rs["description"])
                    }
                };
            }

            #region Dump extra domain content
            // icp values are stored only for subscriptions; sites never get this element.
            if (!this.isSite)
            {
                Domain dom = (Domain) this.Domain;
                using (PSASQLRecordSet rs = this.Db.query("SELECT icpStatus, icpPermit FROM `domains` WHERE `name` = '?'", this.Domain.ascName))
                {
                    if (!rs.next())
                    {
                        throw new BUException(String.Format("Could not found domain '{0}' in the database!", this.Domain.ascName));
                    }

                    // getIcp returns null when both icp columns are empty or zero, which leaves
                    // icp unset.
                    dom.icp = this.getIcp(rs);
                }
            }

            #endregion
        }

        /// <summary>
        /// Sites return at once because databases belong to the subscription. Included databases
        /// are checked before the dump. The database ids come from the site application object,
        /// which is created and dumped on first use here.
        /// </summary>
        private void dumpDatabases()
        {
            this.DumpEnv.CheckProgramTerminated();

            if (this.isSite)
            {
                return;
            }

            this.DumpEnv.addDebug("Dump domain databases");

            this.DumpEnv.ValidateIncludedDatabases(this.Domain.id, this.Domain.name);

            var databases = this.doDumpDatabase(Domain, Domain.id, Domain.guid, this.getDomainSiteApp().GetDatabaseIds());

            // The Databases element, with its shared db users, is created only when at least one
            // database was dumped. The ODBC DSN below is set either way.
            if (databases.Count > 0)
            {
                this.Domain.databases = new Databases
                {
                    database = databases,
                    dbusers = this.DumpAgent.DumpersFactory.DatabaseDumper.DumpDbUsers(Domain)
                };
            }
            
            this.DumpEnv.addDebug("Dump domain ODBC dsn");
            this.Domain.odbcDsn = this.getOdbsDSN(Domain.id);
        }

        /// <summary>
        /// Fills the mail system: status, spam filter content, mail users, domain keys, catch-all,
        /// webmail, certificate, service IPs and outgoing message settings. The spam filter cid
        /// must be dumped first because it is handed to every mail user.
        /// </summary>
        private void dumpMailSystem(Mailsystem mailSystem)
        {
            this.DumpEnv.CheckProgramTerminated();

            this.DumpEnv.addDebug("Dump domain mail system");

            mailSystem.properties = new MailsystemProperties();
            // A missing mail service status falls back to createStatus(0).
            mailSystem.properties.status = this.getDomainServiceStatus(this.Domain.id, "mail") ?? this.createStatus(0);

            var saContent = this.dumpSpamassasinDomainContent(mailSystem);

            mailSystem.mailusers = this.dumpMailUsers(mailSystem, saContent);

            mailSystem.preferences = new MailsystemPreferences();
            Dictionary<string, string> domainServiceParams = this.getDomainServiceParameters(Domain.id, "mail");

            // DomainKeys is created only when the sign parameter exists. Its state is a boolean
            // parsed from that value with false as the default.
            if (domainServiceParams.ContainsKey(PARAM_DOMAIN_KEYS_SIGN))
            {
                mailSystem.preferences.domainKeys = new DomainKeys();
                mailSystem.preferences.domainKeys.state =
                    new Types.CBoolean(domainServiceParams[PARAM_DOMAIN_KEYS_SIGN], false);

                // Dump private key
                if (domainServiceParams.ContainsKey(PARAM_DOMAIN_KEY) )
                {
                    // The private key is not stored inline. It is written as string content under
                    // a domainKey cid named "privatekey", while the public key below is stored as
                    // plain text.
                    this.addStringDataToContent(mailSystem.preferences.domainKeys, Types.CidType.domainKey,
                        new[] { domainServiceParams[PARAM_DOMAIN_KEY] },
                        this.Domain, "privatekey");
                }

                // Dump public key
                if (domainServiceParams.ContainsKey(PARAM_DOMAIN_KEY_PUBLIC))
                {
                    mailSystem.preferences.domainKeys.publicKey = domainServiceParams[PARAM_DOMAIN_KEY_PUBLIC];
                }
            }

            // Nonexistent mail 
            if (domainServiceParams.ContainsKey(PARAM_NONEXISTS_MAIL))
            {
                try
                {
                    // Every branch stores one catch-all string. A missing dictionary key throws
                    // KeyNotFoundException, which the catch below turns into a warning so the rest
                    // of the mail system is still dumped.
                    switch (domainServiceParams[PARAM_NONEXISTS_MAIL])
                    {
                        case "catch":
                            // With no catch mode parameter the mode defaults to the
                            // PARAM_CATCH_ADR value. Each mode constant is also the key whose
                            // value becomes catchAll. The default branch below is reached only
                            // when a catch mode parameter is present with an unknown value.
                            string catchMode = PARAM_CATCH_ADR;
                            if (domainServiceParams.ContainsKey(PARAM_CATCH_MODE))
                            {
                                catchMode = domainServiceParams[PARAM_CATCH_MODE];
                            }

                            switch (catchMode)
                            {
                                case PARAM_CATCH_IP:
                                    mailSystem.preferences.catchAll = domainServiceParams[PARAM_CATCH_IP];
                                    break;
                                case PARAM_CATCH_ADR:
                                    mailSystem.preferences.catchAll = domainServiceParams[PARAM_CATCH_ADR];
                                    break;
                                default:
                                    this.DumpEnv.addWarning(
                                        String.Format("Unknown 'Mail to nonexistent user' catch mode value '{0}'",
                                            domainServiceParams[PARAM_CATCH_MODE]));
                                    break;
                            }
                            break;

                        case "bounce":
                            // Example: a bounce message "No such user" gives catchAll "bounce:No
                            // such user".
                            mailSystem.preferences.catchAll = "bounce:" + domainServiceParams[PARAM_BOUNCE_MESS];
                            break;

                        case "reject":
                            mailSystem.preferences.catchAll = "reject";
                            break;

                        case "discard":
                            mailSystem.preferences.catchAll = "discard";
                            break;
                        default:
                            this.DumpEnv.addWarning(
                                String.Format("Unknown 'Mail to nonexistent user' value '{0}'",
                                    domainServiceParams[PARAM_NONEXISTS_MAIL]));
                            break;
                    }
                }
                catch (Exception e)
                {
                    this.DumpEnv.addWarning("Cannot dump 'Mail to nonexistent user' settings", e.Message);
                }
            }

            // Webmail
            if (domainServiceParams.ContainsKey(PARAM_WEBMAIL_TYPE))
            {
                var webmailType = domainServiceParams[PARAM_WEBMAIL_TYPE];

                // An empty webmail type is stored as "none".
                if (string.IsNullOrEmpty(webmailType))
                    webmailType = "none";

                mailSystem.preferences.webMail = new Webmail(
                    webmailType);

                // webmail certificate if necessary - certificate is a property of webmail
                if (domainParams.ContainsKey("webmail_certificate_id"))
                {
                    foreach (Certificate cert in this.GetCertificates())
                    {
                        if (cert.id == domainParams["webmail_certificate_id"])
                        {
                            mailSystem.preferences.webMail.certificate =
                                CommonEnv.getStringHash(cert.privateKey);
                            break;
                        }
                    }
                }
            }

            // mail service certificate if necessary
            if (domainServiceParams.ContainsKey("mail_certificate_id"))
            {
                // GetCertificates returns an empty list when certificates were not dumped, and
                // then no mail certificate is set.
                foreach (Certificate cert in this.GetCertificates())
                {
                    if (cert.id == domainServiceParams["mail_certificate_id"])
                    {
                        mailSystem.preferences.certificate = CommonEnv.getStringHash(cert.privateKey);
                        break;
                    }
                }
            }

            // mail service preferences
            mailSystem.properties.ip = new IpDumper(this.DumpAgent).DumpServiceIps(this.Domain, Types.ServiceType.mail);

            var mailPreferences = new List<Types.NameValueElement>();
            // Collects the mail service parameters whose names start with outgoing_messages_ as
            // name/value pairs, joined through DomainServices for this domain id.
            using (PSASQLRecordSet rs = this.Db.query("SELECT `parameter`, `value` FROM Parameters " +
                " INNER JOIN DomainServices ON Parameters.id = DomainServices.parameters_id " +
                "WHERE DomainServices.dom_id = ? AND " +
                "Parameters.`parameter` LIKE 'outgoing_messages_%'",
                Domain.id))
            {
                while (rs.next())
                {
                    mailPreferences.Add(new Types.NameValueElement(rs["parameter"], rs["value"], null));
                }
            }

            if (mailPreferences.Count > 0)
            {
                if (mailSystem.preferences == null)
                    mailSystem.preferences = new MailsystemPreferences();

                mailSystem.preferences.outgoingMessages = mailPreferences;
            }
        }

        /// <summary>
        /// Copies each per-user spam filter config directory of this domain into a temporary
        /// directory. The bayes_seen and bayes_toks files are moved into a .spamassassin subfolder
        /// unless it already holds a file of that name, and the result is added as one cid named
        /// "sa". Null comes back in configuration-only mode, when the filter is not installed, when
        /// the config path is empty or missing, when no user directory matches, or after any error,
        /// which is only logged as debug.
        /// </summary>
        private Cid dumpSpamassasinDomainContent(Mailsystem mailSystem)
        {
            if (this.DumpEnv.ConfigurationOnly || !PsaFactory.Psafactory.psa.IsSpamAssassinInstalled)
            {
                return null;
            }

            Cid saContentCid = null;
            try
            {
                string saDir = CommonEnv.getConfigParam("SpamFilterUserConfigsPath");

                // get user specific rules for all domain users
                if (!string.IsNullOrEmpty(saDir) && Directory.Exists(saDir))
                {
                    var saTempDir = CommonEnv.GetTempDirName("pdo-dsadc-dump");
                    Directory.CreateDirectory(saTempDir);

                    try
                    {
                        // Matches directories named like <user>@<domain name> directly under the
                        // config path.
                        var userConfigDirs = Directory.GetDirectories(saDir, "*@" + Domain.name);
                        foreach (var origConfigDir in userConfigDirs)
                        {
                            string userConfigDir = Path.Combine(saTempDir, Path.GetFileName(origConfigDir));
                            psacommon.FileUtils.CopyDirectory(origConfigDir, userConfigDir);

                            // Move the bayes config files to .spamassassin folder (if they present).
                            string bayesDir = Path.Combine(userConfigDir, ".spamassassin");
                            if (!Directory.Exists(bayesDir))
                            {
                                Directory.CreateDirectory(bayesDir);
                            }
                            
                            if (File.Exists(Path.Combine(userConfigDir, "bayes_seen")))
                            {
                                if (!File.Exists(Path.Combine(bayesDir, "bayes_seen")))
                                {
                                    File.Move(Path.Combine(userConfigDir, "bayes_seen"),
                                              Path.Combine(bayesDir, "bayes_seen"));
                                }
                            }
                            if (File.Exists(Path.Combine(userConfigDir, "bayes_toks")))
                            {
                                if (!File.Exists(Path.Combine(bayesDir, "bayes_toks")))
                                {
                                    File.Move(Path.Combine(userConfigDir, "bayes_toks"),
                                              Path.Combine(bayesDir, "bayes_toks"));
                                }
                            }
                        }

                        // Only a non-empty match adds content, so a domain without per-user
                        // configs gets no spam filter cid.
                        if (userConfigDirs.Length != 0)
                        {
                            saContentCid = this.m_contentBuilder.AddDirectoryToContent(
                                mailSystem, Types.CidType.mailSpamAssassinJunkFilter,
                                saTempDir, this.Domain, "sa");
                        }
                    }
                    finally
                    {
                        try
                        {
                            // The temporary copy is removed whether or not content was added. A
                            // failed delete is only logged.
                            Directory.Delete(saTempDir, true);
                        }
                        catch (Exception e)
                        {
                            this.DumpEnv.addDebug(e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.DumpEnv.addDebug("Cannot dump Spamassassin content", e.ToString());
            }

            return saContentCid;
        }

        /// <summary>
        /// Returns the parameters of the first DomainServices row of this domain and service type,
        /// never null. An empty or "0" parameters id gives an empty dictionary. Parameters is read
        /// before bigparameters, so a name present in both keeps the bigparameters value.
        /// </summary>
        private Dictionary<string, string> getDomainServiceParameters(string domainId, string domainService)
        {
            Dictionary<string, string> paramsDict = new Dictionary<string, string>();

            String paramsId = null;

            using (PSASQLRecordSet rs = this.Db.query("SELECT `parameters_id` FROM `DomainServices` " +
                "WHERE `dom_id` = ? AND `type` = '?'",
                domainId, domainService))
            {
                if (rs.next())
                {
                    paramsId = rs[0];
                }
            }

            if (!String.IsNullOrEmpty(paramsId) && paramsId != "0")
            {
                using (PSASQLRecordSet rs = this.Db.query("SELECT `parameter`, `value` FROM `Parameters` WHERE `id` = ?", paramsId))
                {
                    while (rs.next())
                    {
                        paramsDict[rs[0]] = rs[1];
                    }
                }

                using (PSASQLRecordSet rs = this.Db.query("SELECT `parameter`, `value` FROM `bigparameters` WHERE `id` = ?", paramsId))
                {
                    while (rs.next())
                    {
                        paramsDict[rs[0]] = rs[1];
                    }
                }
            }

            return paramsDict;
        }

        /// <summary>
        /// Dumps all mail users first and their references in a second pass, so every reference is
        /// dumped after the full user list exists.
        /// </summary>
        private List<MailUser> dumpMailUsers(Mailsystem mailsys, Cid saContentCid)
        {
            var mailDumper = this.DumpAgent.DumpersFactory.CreateMailDumper(this.Domain);

            var mailUsers = mailDumper.DumpMailUsers(mailsys, saContentCid);

            this.DumpEnv.addDebug(@"Dumping mailusers references");
            foreach (var mailUser in mailUsers)
            {
                mailDumper.DumpMailUserReference(mailUser);
            }

            return mailUsers;
        }

        /// <summary>
        /// Builds the mail list service element. One failing list becomes a warning and is left
        /// out. Null is returned when the service has no status and there are no lists. Otherwise a
        /// missing status defaults to createStatus(0) and is moved from the top-level status into
        /// properties.status.
        /// </summary>
        private MailLists dumpMailLists()
        {
            this.DumpEnv.CheckProgramTerminated();

            this.DumpEnv.addDebug("Dump domain maillist settings");

            MailLists mlists = new MailLists();
            mlists.status = this.getDomainServiceStatus(this.Domain.id, "maillists");

            List<MailList> maillists = new List<MailList>();
            using (PSASQLRecordSet rs = this.Db.query("SELECT `id`, `name`, `status`, `admin_email` FROM `MailLists` WHERE `dom_id` = ?", this.Domain.id))
            {
                while (rs.next())
                {
                    string mlName = rs["name"];
                    try
                    {
                        MailList mList = new MailList();
                        mList.name = mlName;
                        mList.status = this.createStatus(rs["status"]);
                        // The owner starts as admin_email alone and is replaced below only when
                        // GetMailListInfo succeeds.
                        mList.owner = new List<string>() { rs["admin_email"] };

                        // get maillist owner and recipients
                        string listOwner = null;
                        List<string> listRecipients = new List<string>();
                        List<string> listOwners = new List<string>();

                        // Owners are the list owner reported by GetMailListInfo, then admin_email
                        // if it is not already present. A fixed default owner is used when both
                        // are empty. Example: reported owner A and admin_email A give [A];
                        // reported owner empty and admin_email B give [B].
                        if (this.DumpEnv.GetMailListInfo(mlName, this.Domain.name, ref listOwner, listRecipients))
                        {
                            if (!string.IsNullOrEmpty(listOwner))
                            {
                                listOwners.Add(listOwner);
                            }

                            listOwner = rs["admin_email"];
                            if (!String.IsNullOrEmpty(listOwner) && listOwners.IndexOf(listOwner) < 0)
                            {
                                listOwners.Add(listOwner);
                            }
                            // add owner from rs except present in list of owners
                            // for broken maillists, there is no Majordomo config, so add default 'owner'
                            if (listOwners.Count == 0)
                            {
                                listOwners.Add("root@localhost.localdomain");
                            }
                            mList.owner = listOwners;
                            // Every member reported by GetMailListInfo becomes one Recipient, in
                            // the order returned.
                            mList.recipient = listRecipients.Select(member => new Recipient(member)).ToList();
                        }

                        maillists.Add(mList);
                    }
                    catch (Exception mlex)
                    {
                        this.DumpEnv.addWarning(
                            String.Format("Cannot dump mail list {0}@{1}", mlName, this.Domain.name), mlex.Message);
                    }
                }
                mlists.maillist = maillists;
            }

            if (mlists.status == null)
            {
                // check if maillist service is set up but 
                // there are no maillists
                if ((mlists.maillist == null) || (mlists.maillist.Count == 0))
                {
                    return null;
                }
            } // if maillists service on

            // set default status for maillists
            if (mlists.status == null)
            {
                mlists.status = this.createStatus(0);
            }

            if (mlists.properties == null)
            {
                mlists.properties = new Types.DomainServiceProperties();
            }

            mlists.properties.ip = new IpDumper(this.DumpAgent).DumpServiceIps(this.Domain, Types.ServiceType.maillists);

            // Only properties.status is kept, and the top-level status is cleared.
            mlists.properties.status = mlists.status;
            mlists.status = null;

            return mlists;
        }

        /// <summary>
        /// Builds the domain administrator from the first dom_level_usrs row; with no row it
        /// returns null. du is created before any field is read, so a failure partway through logs
        /// a warning and returns a partly filled user.
        /// </summary>
        private DomainUser dumpDomainUser()
        {
            DomainUser du = null;

            using (PSASQLRecordSet rs = this.Db.query("SELECT * FROM `dom_level_usrs` WHERE `dom_id` = ?", this.Domain.id))
            {
                if (rs.next())
                {
                    try
                    {
                        du = new DomainUser();

                        du.status = new Types.CBoolean(rs["state"], false);
                        du.password = new Types.Password(rs["passwd"]);

                        // contact
                        List<PInfo> pinfo = new List<PInfo>();

                        string contactName;
                        // getCard returns the contact's personal info entries and reports the
                        // contact name through the out parameter. A null name leaves contact
                        // unset.
                        pinfo.AddRange(this.getCard(rs["card_id"], out contactName));
                        if (contactName != null)
                        {
                            du.contact = contactName;
                        }

                        // add locale
                        if (this.domainParams.ContainsKey(PARAM_LOCALE))
                        {
                            // The locale from dom_param is added as one more personal info entry,
                            // named locale.
                            pinfo.Add(new PInfo(this.domainParams[PARAM_LOCALE])
                            {
                                name = new Types.PInfoNameEntity(Types.PInfoName.locale)
                            });
                        }

                        du.pinfo = pinfo;

                        // max button length
                        if (this.domainParams.ContainsKey(PARAM_MAX_BUTTON_LEN))
                        {
                            du.maxButtonLength = this.domainParams[PARAM_MAX_BUTTON_LEN];
                        }

                        //lock screen
                        if (this.domainParams.ContainsKey(PARAM_DISABLE_LOCK_SCREEN))
                        {
                            du.lockScreen = new Types.CBoolean(this.domainParams[PARAM_DISABLE_LOCK_SCREEN], false);
                        }

                        // permissions collection and multiple login permission
                        List<Permission> permissions = new List<Permission>();
                        // Permissions come from the collection id in dom_param. The
                        // multiple-sessions permission is added only when that collection id
                        // exists. permission is always set, possibly to an empty list.
                        if (this.domainParams.ContainsKey(PARAM_PERM_ID))
                        {
                            permissions.AddRange(this.getPermissions(this.domainParams[PARAM_PERM_ID]));

                            // multiple login
                            if (this.domainParams.ContainsKey(PARAM_MULTIPLY_LOGIN))
                            {
                                permissions.Add(this.parsePermission("multiple-sessions",
                                    this.domainParams[PARAM_MULTIPLY_LOGIN]));
                            }
                        }
                        du.permission = permissions;
                    }
                    catch (Exception e)
                    {
                        this.DumpEnv.addWarning(String.Format("Cannot dump domain admin '{0}'", this.Domain.name), e.Message);
                    }
                }
            }

            return du;
        }

        /// <summary>
        /// Provides URL of forwarding target.
        /// </summary>
        /// <returns>Forwarding target url.</returns>
        private string getForwardingTarget()
        {
            // Returns the redirect of the first forwarding row, or null when the domain has none.
            using (PSASQLRecordSet rs = this.Db.query("SELECT redirect FROM forwarding WHERE dom_id = ?", this.Domain.id))
            {
                return rs.next() ? rs[0] : null;
            }
        }

        /// <summary>
        /// Reuses the shared forwarding dump and adds the HTTP code from the forwarding row; a
        /// missing row leaves httpcode unset.
        /// </summary>
        private void dumpShosting()
        {
            Types.Forwarding shosting = this.dumpForwarding();

            using (PSASQLRecordSet rs = this.Db.query("SELECT * FROM forwarding WHERE dom_id = ?", this.Domain.id))
            {
                if (rs.next())
                {
                    shosting.httpcode = rs["http_code"];
                }
            }

            this.Domain.shostingObject = shosting;
        }

        private void dumpFhosting()
        {
            this.Domain.fhostingObject = this.dumpForwarding();
        }

        /// <summary>
        /// Builds physical hosting of type T from the domain's hosting row. With no row it returns
        /// default(T), which is null. The order matters: path registration and general settings
        /// first, then preferences, content, anonymous FTP, installed applications, web users and
        /// FTP users. Web users need the system directory cid that dumpPhostingContent adds.
        /// </summary>
        private T dumpPhosting<T>() where T : Phosting, new()
        {
            T phosting = default(T);

            using (PSASQLRecordSet rs = this.Db.query("SELECT * FROM hosting WHERE dom_id = ?", this.Domain.id))
            {
                if (!rs.next())
                {
                    return default(T); // no hosting configured
                }

                phosting = new T();

                // Registers the phosting path before any content is added for it.
                this.DumpAgent.FsCreator.RegistryPhostingObjectPath(phosting, Domain.id, Domain);

                this.fillPhostingGeneralSettings(phosting, rs);

                phosting.preferences = new PhostingPreferences();
                phosting.preferences.sysuser = this.dumpSysUser(rs["sys_user_id"], Domain.name);

                // Scripting is read from the hosting row as subscription scripting, not web user
                // scripting and not the sub-folder variant.
                phosting.limitsAndPermissions = new PhostingLimitsAndPermissions
                {
                    scripting = this.dumpScriptingFromRS(rs, false, false)
                };
            }

            // log rotation
            if (this.domainParams.ContainsKey(PARAM_LOGROTATION_ID))
            {
                // Log rotation is dumped only when dom_param holds a log rotation id.
                phosting.preferences.logrotation = this.DumpAgent.DumpersFactory.LogRotationDumper.
                    getLogRotation(this.domainParams[PARAM_LOGROTATION_ID]);
            }

            // webstat
            if (this.domainParams.ContainsKey(PARAM_STAT_TTL))
            {
                phosting.preferences.webStat = new WebStat
                {
                    statTtl = this.domainParams[PARAM_STAT_TTL],
                };
            }

            // protected dirs
            phosting.preferences.pdir = this.dumpPDir(this.Domain.id, "domain");

            // hotlink protection
            phosting.preferences.hotlinkProtection = this.dumpHotlinkProtection(Domain.id, "0");
            phosting.preferences.perfomance = 
                this.DumpAgent.DumpersFactory.PerformanceDumper.getPerformanceSettings(this.Domain.ascName, null);

            phosting.preferences.dynamicIpSecurity = this.dumpDynamicIpSecurity();

            // mime types
            phosting.mimetypes = this.dumpMimeTypes(Domain.name, null);

            // File content, anonymous FTP and phosting-level PHP settings are skipped in
            // configuration-only dumps.
            if (!this.DumpEnv.ConfigurationOnly)
            {
                var needToTmpEnableUser = false;
                try
                {
                    // A disabled system user is enabled just for the content dump.
                    // needToTmpEnableUser records that this method enabled it, so finally disables
                    // only an account enabled here.
                    if (phosting.preferences != null &&
                        phosting.preferences.sysuser != null &&
                        !User.IsEnabled(phosting.preferences.sysuser.name))
                    {
                        User.Enable(phosting.preferences.sysuser.name);
                        needToTmpEnableUser = true;
                    }

                    this.dumpPhostingContent(phosting);
                }
                catch (BUFatalException)
                {
                    // Fatal errors propagate. Other content errors become a debug entry plus a
                    // warning, and the rest of the phosting is still dumped.
                    throw;
                }
                catch (Exception e)
                {
                    this.DumpEnv.addDebug("Cannot dump domain hosting content", e.ToString());
                    this.DumpEnv.addWarning("Cannot dump domain hosting content", e.Message);
                }
                finally
                {
                    if (needToTmpEnableUser)
                    {
                        try
                        {
                            // A failure to disable the account again is only reported, asking for
                            // a manual disable.
                            User.Disable(phosting.preferences.sysuser.name);
                        }
                        catch (Exception e)
                        {
                            this.DumpEnv.addDebug("Cannot disable system user. Please, disable it manually", e.ToString());
                            this.DumpEnv.addWarning("Cannot disable system user. Please, disable it manually", e.Message);
                        }
                    }
                }

                // anon ftp
                phosting.preferences.anonftp = this.dumpAnonFtp();
                if (this.domainParams.ContainsKey("phpSettingsId"))
                {
                    var phpSettingsDumper = new PhpSettingsDumper(this.DumpAgent);
                    phosting.phpSettings = phpSettingsDumper.DumpSettings(
                        this.domainParams["phpSettingsId"]);
                }


            }
            // Uses the shared site application object, which is created and dumped here if
            // dumpDatabases did not run first.
            phosting.sappInstalled = this.getDomainSiteApp().dumpDomainSiteApp(phosting, this.Domain);
            
            // web users
            phosting.webusers = this.dumpWebUsers(phosting);

            // ftp users
            phosting.ftpusers = this.dumpFtpUsers();

            return phosting;
        }

        /// <summary>
        /// Copies general hosting flags from the hosting row into phosting. Booleans default to
        /// false. webstat is parsed strictly, and only when non-empty. errdocs, wu_script and
        /// iisAppPool are set only when dom_param holds them.
        /// </summary>
        private void fillPhostingGeneralSettings<T>(T phosting, PSASQLRecordSet rs) where T : Phosting
        {
            // The phosting is owned by the domain it belongs to, identified by the domain's guid.
            phosting.ownerGuid = this.Domain.guid;

            // phosting.preferences
            phosting.https = new Types.CBoolean(rs["ssl"], false);
            phosting.atDomains = new Types.CBoolean(rs["at_domains"], false);
            phosting.sslRedirect = new Types.CBoolean(rs["sslRedirect"], false);

            string webstatValue = rs["webstat"];
            if (!string.IsNullOrEmpty(webstatValue))
            {
                phosting.webstat = Types.WebstatValueEntity.Parse(webstatValue, isStrict: true);
            }

            // general phosting preferences
            if (this.domainParams.ContainsKey(PARAM_ERRORDOCS))
            {
                phosting.errdocs = new Types.CBoolean(this.domainParams[PARAM_ERRORDOCS], false);
            }

            if (this.domainParams.ContainsKey(PARAM_WU_SCRIPT))
            {
                phosting.wu_script = new Types.CBoolean(this.domainParams[PARAM_WU_SCRIPT], false);
            }

            if (this.domainParams.ContainsKey(PARAM_IIS_APP_POOL))
            {
                phosting.iisAppPool = new Types.CBoolean(this.domainParams[PARAM_IIS_APP_POOL], false);
            }

            // certificate
            if (rs["certificate_id"] != "0")
            {
                // certificate_id "0" means no certificate. Otherwise the first certificate with a
                // matching id supplies a hash of its private key; no match leaves certificate
                // unset.
                foreach (Certificate cert in this.GetCertificates())
                {
                    if (cert.id == rs["certificate_id"])
                    {
                        phosting.certificate = CommonEnv.getStringHash(cert.privateKey);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sites get a plain Phosting. Subscriptions get a DomainPhosting with their sites and web
        /// IPs. wwwRoot is the www root relative to the root directory: the root length plus one is
        /// cut off to drop the separator. Example: root R and www root R\httpdocs give "httpdocs".
        /// For a site the root is its webspace's directory.
        /// </summary>
        private void dumpPhosting()
        {
            Phosting phosting = null;

            if (this.isSite)
            {
                phosting = this.dumpPhosting<Phosting>();
                this.Domain.phosting = phosting;
                this.Domain.phosting.wwwRoot = this.DumpEnv.GetDomainWwwRootDir(this.Domain.name).
                    Substring(this.DumpEnv.getDomainRootDir(PsaStructure.GetSiteWebspace(this.Domain.name)).Length +1);

            }
            else
            {
                try
                {
                    // Any exception while building a subscription's phosting clears
                    // Domain.phosting and is rethrown, so dumpHosting turns it into a warning
                    // unless it is fatal.
                    phosting = this.dumpPhosting<DomainPhosting>();

                    Domain dom = (Domain) this.Domain;
                    dom.phosting = (DomainPhosting) phosting;

                    // info about sites
                    dom.phosting.sites = this.dumpSites();
                    dom.phosting.wwwRoot = this.DumpEnv.GetDomainWwwRootDir(this.Domain.name).
                        Substring(this.DumpEnv.getDomainRootDir(this.Domain.name).Length + 1);

                    // dump IPs
                    if (dom.phosting.properties == null)
                    {
                        dom.phosting.properties = new PhostingProperties();
                    }

                    dom.phosting.properties.ip =
                        new IpDumper(this.DumpAgent).DumpServiceIps(this.Domain, Types.ServiceType.web);

                }
                catch (Exception)
                {
                    this.Domain.phosting = null;
                    throw;
                }
            }

            // Site Builder content is dumped only when dom_param holds a site id and phosting
            // exists. Its failure becomes a warning plus a debug entry and never stops the domain
            // dump.
            if (this.domainParams.ContainsKey(PARAM_SITE_BUILDER_SITE_ID))
            {
                try
                {
                    if (phosting != null)
                    {
                        phosting.siteBuilderSiteId = this.domainParams[PARAM_SITE_BUILDER_SITE_ID];

                        var sbd = new SiteBuilderDumpObject(DumpAgent, Domain, phosting);
                        sbd.dump();
                    }
                }
                catch (Exception e)
                {
                    this.DumpEnv.addWarning("Unable to backup Site Builder content on site " + Domain.name, e.Message);
                    this.DumpEnv.addDebug("Unable to backup Site Builder content on site " + Domain.name, e.ToString());
                }
            }
        }

        /// <summary>
        /// Returns null in this class; a derived class can override it to supply the element.
        /// </summary>
        protected virtual Types.IEmbeddedElement<Types.DynamicIpSecurity> dumpDynamicIpSecurity()
        {
            return null;
        }

        /// <summary>
        /// Adds the vhost content, virtual directories, error documents, statistics, logs and
        /// system directories. Virtual directories are kept only when the returned XML is not
        /// blank, and error documents only when errdocs is true and the text is non-empty. If the
        /// root directory is missing, a warning is added and the statistics, logs and system
        /// directories are skipped.
        /// </summary>
        protected virtual void dumpPhostingContent(Phosting ret)
        {
            this.DumpEnv.addDebug("Dump phosting content");

            // The vhost content is added before the root directory check below, so it is attempted
            // even when that directory does not exist.
            this.addDomainVhost(this.Domain, ret, this.DomainRootDir);

            var virtualDirsContent = this.DumpEnv.DumpFunction.dumpVirtualDirs(this.Domain.name, null);
            if (!String.IsNullOrWhiteSpace(virtualDirsContent))
            {
                ret.preferences.virtualDirs = new Types.EmbeddedXml<string>(virtualDirsContent);
            }

            // error documents
            if (ret.errdocs != null && ret.errdocs.Value)
            {
                string errdocs = this.DumpEnv.DumpFunction.dumpErrorDocs(this.Domain.name, null);

                if (errdocs != null && !String.IsNullOrEmpty(errdocs))
                {
                    this.addStringDataToContent(ret, Types.CidType.phostingErrdocscfg,
                        new [] { errdocs }, ret, "errdocscfg");
                }
            }

            if (!Directory.Exists(this.DomainRootDir))
            {
                this.DumpEnv.addWarning(
                    String.Format("Vhost dir {0} of domain {1} does not exist", this.DomainRootDir, Domain.name));
                return;
            }

            // statistics 
            this.dumpHostStatisticsContent(Path.Combine(DomainRootDir, ".zalnotor/statistics/" + Domain.name), ret);

            // logs
            this.dumpHostLogsContent(Path.Combine(DomainRootDir, "logs"), ret, null);

            // system directories
            this.dumpHostSystemContent(Path.Combine(DomainRootDir, ".zalnotor"), ret);
        }

        /// <summary>
        /// Turns the extension-to-type map into MimeType entries, one per extension. A null map
        /// gives an empty list.
        /// </summary>
        private List<MimeType> dumpMimeTypes(string domainName, string subDomainAscName)
        {
            var mimeTypes = new List<MimeType>();

            var mime = this.DumpEnv.DumpFunction.dumpMimeTypes(domainName, subDomainAscName);
            if (mime != null)
            {
                mimeTypes.AddRange(mime.Keys.Select(ext => new MimeType
                {
                    ext = ext, 
                    value = mime[ext]
                }));
            }

            return mimeTypes;
        }

        /// <summary>
        /// Reads the first anon_ftp row of the domain. Null is returned when there is no row, or
        /// when building the entry fails, which also adds a warning.
        /// </summary>
        private AnonFtp dumpAnonFtp()
        {
            using (PSASQLRecordSet rs = this.Db.query("SELECT * FROM `anon_ftp` WHERE `dom_id` = ?", this.Domain.id))
            {
                if (rs.next())
                {
                    try
                    {
                        AnonFtp anonFtp = new AnonFtp();

                        anonFtp.pub = new Types.CBoolean(rs["status"], false);
                        anonFtp.incoming = new Types.CBoolean(rs["incoming"], false);
                        anonFtp.displayLogin = new Types.CBoolean(rs["display_login"], false);
                        anonFtp.loginMessage = rs["login_text"];

                        // Three limits always come in the fixed order disk space, max connections,
                        // bandwidth, each holding its column value as read.
                        anonFtp.anonftpLimit = new List<AnonFtpLimit>
                        {
                            new AnonFtpLimit(rs["quota"])
                            {
                                name = new Types.AnonFtpLimitNameTypeEntity(Types.AnonFtpLimitNameType.diskspace)
                            },
                            new AnonFtpLimit(rs["max_conn"])
                            {
                                name = new Types.AnonFtpLimitNameTypeEntity(Types.AnonFtpLimitNameType.maxConnections)
                            },
                            new AnonFtpLimit(rs["bandwidth"])
                            {
                                name = new Types.AnonFtpLimitNameTypeEntity(Types.AnonFtpLimitNameType.bandwidth)
                            }
                        };

                        var permissions = new List<AnonFtpPermission>();
                        // true.ToString() is "True", and the comparison ignores case, so "true" or
                        // "TRUE" grants the permission while "1" does not. incoming_readable maps
                        // to upload and incoming_subdirs to chdir.
                        if (String.Compare(rs["incoming_readable"], true.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            permissions.Add(new AnonFtpPermission
                            {
                                name = new Types.AnonFtpPermissionNameTypeEntity(Types.AnonFtpPermissionNameType.upload)
                            });
                        }

                        if (String.Compare(rs["incoming_subdirs"], true.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            permissions.Add(new AnonFtpPermission
                            {
                                name = new Types.AnonFtpPermissionNameTypeEntity(Types.AnonFtpPermissionNameType.chdir)
                            });
                        }
                        anonFtp.anonftpPermission = permissions;

                        return anonFtp;
                    }
                    catch (Exception e)
                    {
                        this.DumpEnv.addWarning("Cannot dump anon ftp settings", e.Message);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Function dump the protected directories structure.
        /// </summary>
        /// <returns>Dumped protected directories structure.</returns>
        private List<PDir> dumpPDir(string Id, string domainType)
        {
            // A protected directory that fails is reported and left out, and the others are still
            // dumped.
            List<PDir> pdirs = new List<PDir>();

            using (PSASQLRecordSet pdirRs = this.Db.query("select * from `protected_dirs` where `dom_id` = ? and `dom_type` = '?'", Id, domainType))
            {
                while (pdirRs.next())
                {
                    string pdirPath = pdirRs["path"];
                    // An empty path stands for the root and is dumped as "/".
                    if (pdirPath == string.Empty)
                    {
                        pdirPath = @"/";
                    }
                    try
                    {
                        PDir pdir = new PDir();

                        pdir.name = pdirPath;
                        pdir.title = pdirRs["realm"];

                        using (PSASQLRecordSet userRs = this.Db.query("select * from `pd_users` where `pd_id` = ?", pdirRs["id"]))
                        {
                            List<PdUser> users = new List<PdUser>();

                            // Each pd_users row of this directory becomes a user whose password
                            // comes from its account.
                            while (userRs.next())
                            {
                                users.Add(new PdUser
                                {
                                    name = userRs["login"],
                                    password = this.createAccountPassword(userRs["account_id"])
                                });
                            }

                            pdir.pduser = users;
                        }
                        pdirs.Add(pdir);
                    }
                    catch (Exception e)
                    {
                        this.DumpEnv.addWarning(String.Format("Cannot backup protected directory '{0}' with owner id '{1}', type '{2}'", pdirPath, Id, domainType), e.Message);
                    }
                }
            }
            return pdirs;
        }

        /// <summary>
        /// Function dumpls the hotlink protection.
        /// </summary>
        private HotlinkProtection dumpHotlinkProtection(string domId, string subDomId)
        {
            return this.DumpAgent.DumpersFactory.HotlinkProtectionDumper.DumpHostlink(domId, subDomId);
        }

        /// <summary>
        /// Provides web users data.
        /// </summary>
        /// <returns>Webusers data.</returns>
        private List<WebUser> dumpWebUsers(Phosting phosting)
        {
            if (this.isSite)
            {
                return new List<WebUser>();
            }

            List<WebUser> webUsers = new List<WebUser>();

            using (PSASQLRecordSet rs = Db.query("select * from `web_users` where `dom_id` = ?", Domain.id))
            {
                while (rs.next())
                {
                    try
                    {
                        WebUser webUser = new WebUser();

                        // sysuser
                        webUser.sysuser = this.dumpSysUser(rs["sys_user_id"], Domain.name);

                        // the web user's name equals the sys user's name
                        webUser.name = webUser.sysuser.name;

                        // scripting
                        webUser.scripting = this.dumpScriptingFromRS(rs, true, false);

                        // The scripting security file is linked only in full and hosting-only
                        // dumps that are not configuration-only, and only when the web user has a
                        // system user name.
                        if (webUser.sysuser != null && !String.IsNullOrEmpty(webUser.sysuser.name)
                            && !(this.DumpEnv.ConfigurationOnly || this.DumpEnv.OnlyDatabase || this.DumpEnv.OnlyMail))
                        {
                            // Example: system user web1 gives the file name ".Web.web1.Security"
                            // in the system directory.
                            string secFileName = String.Format(@".Web.{0}.Security", webUser.sysuser.name);
                            var webUserSecurityFileDir = this.getWebUserSecurityFileDir();

                            if (File.Exists(Path.Combine(webUserSecurityFileDir, secFileName)))
                            {
                                // The reference hangs off the system directory cid that
                                // dumpHostSystemContent added to phosting earlier. Without that
                                // cid no link is made.
                                var sysUsersCid = this.GetCidByType(phosting,
                                    Types.CidType.phostingSysuserScriptingPhsc);

                                if (sysUsersCid != null)
                                {
                                    this.m_contentBuilder.AddCidToObjectContent(webUser,
                                        sysUsersCid.GetRefCid(Types.CidType.scriptingPhsc, secFileName));
                                }
                            }
                        }

                        webUsers.Add(webUser);
                    }
                    catch (Exception e)
                    {
                        this.DumpEnv.addWarning(String.Format("Cannot backup web user"), e.Message);
                    }
                }
            }

            return webUsers;

        }

        private string getWebUserSecurityFileDir()
        {
            // Joined with a forward slash, not Path.Combine, onto the domain root.
            return this.DomainRootDir + @"/.zalnotor";
        }

        /// <summary>
        /// Adds the statistics directory as a phostingStatistics cid, passing "logs" as the last
        /// list argument. Four known subpaths are then referenced through that cid instead of being
        /// added again. A missing statistics directory adds nothing.
        /// </summary>
        protected void dumpHostStatisticsContent(String statisticDir, Object host)
        {
            if (!Directory.Exists(statisticDir))
            {
                return;
            }

            //Add .zalnotor/statistics folder
            this.addDirectoryToContent(host, Types.CidType.phostingStatistics, statisticDir, host, @"statistics", null, new[] {"logs"});

            // The cid added just above becomes the parent that the subpath references point to.
            var zalnotor = this.GetCidByType(host, Types.CidType.phostingStatistics);

            //Add .zalnotor/statistics/webstat folder
            this.dumpHostDirContent(statisticDir, @"webstat", host, Types.CidType.httpdocsStatisticsWebstat, zalnotor);


            //Add .zalnotor/statistics/webstat-ssl folder
            this.dumpHostDirContent(statisticDir, @"webstat-ssl", host, Types.CidType.httpsdocsStatisticsWebstatSsl, zalnotor);
            
            //Add .zalnotor/statistics/ftpstat folder
            this.dumpHostDirContent(statisticDir, @"ftpstat", host, Types.CidType.httpdocsStatisticsFtpstat, zalnotor);
            
            //Add .zalnotor/statistics/anon_ftpstat folder
            this.dumpHostDirContent(statisticDir, @"anon_ftpstat", host, Types.CidType.httpdocsStatisticsAnonFtpstat, zalnotor);
        }

        /// <summary>
        /// Links one subpath of contentRoot through refCid. A directory becomes a reference with
        /// that relative path. A file becomes a reference with an empty path and an include list
        /// holding only its name. A missing path adds nothing, and an existing path with a null
        /// refCid throws ArgumentNullException.
        /// </summary>
        private void dumpHostDirContent(string contentRoot, string contentOffset, object host, Types.CidType cidType, Cid refCid)
        {

            var statsAWstat = Path.Combine(contentRoot, contentOffset);

            if (Directory.Exists(statsAWstat) || File.Exists(statsAWstat))
            {
                if (refCid == null)
                {
                    throw new ArgumentNullException("refCid");
                }

                //Is Directory for AWStat
                if (Directory.Exists(statsAWstat))
                {
                    this.m_contentBuilder.AddCidToObjectContent(host, refCid.GetRefCid(cidType, contentOffset));
                }
                else
                {
                    var statscidWithfiles = refCid.GetRefCid(cidType, "");
                    statscidWithfiles.IncludeItem = new List<string>();
                    statscidWithfiles.IncludeItem.Add(contentOffset);
                    this.m_contentBuilder.AddCidToObjectContent(host, statscidWithfiles);
                }
            }
        }

        /// <summary>
        /// With no parent, the logs directory is dumped against the last backup index, so only
        /// changed files are listed. With a parent, the parent's logs cid is referenced instead, if
        /// it has one.
        /// </summary>
        protected void dumpHostLogsContent(string logsDir, Object host, Object parent)
        {
            if (!Directory.Exists(logsDir))
            {
                return;
            }

            if (parent == null)
            {
                string listingFile = null;
                string includesContentFile = CommonEnv.GetTempFileName("pdo-dhlc-includes");
                string indexFile = CommonEnv.GetTempFileName("pdo-dhlc-index");

                try
                {
                    List<string> excludeFilesForDumpLogs = new List<string>();
                    if (this.DumpEnv.Params.m_excludePatterns != null)
                    {
                        foreach (var file in this.DumpEnv.Params.m_excludePatterns)
                        {
                            // Exclude patterns are normalised to forward slashes and made relative
                            // to the logs directory. Example: "/logs/old/a.gz" has "logs" at index
                            // 1, so the cut starts at 6 and leaves "old/a.gz". "logs/a.log"
                            // becomes "a.log". Other patterns are kept unchanged.
                            string path = file.Replace("\\", "/");
                            if (path.StartsWith("/logs/") || path.StartsWith("logs/"))
                            {
                                path = path.Substring(path.IndexOf("logs") + 5);
                            }
                            excludeFilesForDumpLogs.Add(path);
                        }

                    }
                    var currentIndex = new SortedSet<string>();
                    // Flow: list the logs directory, compare the listing with the last index and
                    // increment to write the include list and a new index, then add exactly the
                    // listed files as the logs cid.
                    listingFile = this.dumpDirectoryListing(logsDir, null, null, null);
                    this.m_contentBuilder.CreateChangedFilesListAndCurrentBackupIndex(listingFile, this.DumpEnv.Params.m_lastIndexPath, this.DumpEnv.Params.m_lastIncrementFile, this.m_domain, @"logs", includesContentFile, indexFile, currentIndex, excludeFilesForDumpLogs);
                    this.addFilesListToContent(host, Types.CidType.httpdocsLogs, logsDir, host, @"logs", includesContentFile, null, null);
                }
                finally
                {
                    // All three temporary files are removed whether or not the dump succeeded.
                    // Each delete is tried only when its path was set and the file exists.
                    if (!String.IsNullOrEmpty(indexFile) && File.Exists(indexFile))
                    {
                        FileUtils.TryDeleteFile(indexFile);
                    }
                    if (!String.IsNullOrEmpty(listingFile) && File.Exists(listingFile))
                    {
                        FileUtils.TryDeleteFile(listingFile);
                    }
                    if (!String.IsNullOrEmpty(includesContentFile) && File.Exists(includesContentFile))
                    {
                        FileUtils.TryDeleteFile(includesContentFile);
                    }
                }
            }
            else
            {
                Cid logCid = this.GetCidByType(parent, Types.CidType.httpdocsLogs);
                if (logCid != null)
                {
                    this.m_contentBuilder.AddCidToObjectContent(host, logCid.GetRefCid(Types.CidType.httpdocsLogs, ""));
                }
            }
        }

        /// <summary>
        /// Adds the system directory as the phostingSysuserScriptingPhsc cid named "system",
        /// passing the bare names of its *.Security files as the filter list. ".Security" is then
        /// linked separately as a scriptingPhsc reference through that cid.
        /// </summary>
        private void dumpHostSystemContent(string vhostDir, Object host)
        {
            // add system directory .zalnotor to content
            Cid refCid = null;

            // GetFiles returns full paths, and the loop below reduces each one to its file name.
            string[] filterOutFiles = Directory.GetFiles(vhostDir, "*.Security");
            for (int i = 0; i < filterOutFiles.Length; i++)
            {
                filterOutFiles[i] = Path.GetFileName(filterOutFiles[i]);
            }

            this.addDirectoryToContent(host, Types.CidType.phostingSysuserScriptingPhsc,
                vhostDir, host, "system", filterOutFiles, null);

            refCid = this.GetCidByType(host, Types.CidType.phostingSysuserScriptingPhsc);
            this.dumpHostDirContent(vhostDir, ".Security", host, Types.CidType.scriptingPhsc, refCid);
        }

        /// <summary>
        /// Each domain_aliases row becomes one alias. A failing alias is reported and skipped.
        /// </summary>
        private List<DomainAlias> dumpDomainAlias()
        {
            this.DumpEnv.CheckProgramTerminated();

            List<DomainAlias> aliases = new List<DomainAlias>();

            using (PSASQLRecordSet rs = this.Db.query("SELECT * FROM domain_aliases WHERE dom_id = ?", this.Domain.id))
            {
                while (rs.next())
                {
                    try
                    {
                        DomainAlias alias = this.getDomainAlias(rs);
                        aliases.Add(alias);
                    }
                    catch (Exception e)
                    {
                        this.DumpEnv.addWarning("Cannot dump domain alias", e.Message);
                    }
                }
            }

            return aliases;
        }

        /// <summary>
        /// Flags default to false when a column cannot be parsed. The alias DNS zone, when present,
        /// syncs with its parent exactly when the alias has DNS enabled.
        /// </summary>
        private DomainAlias getDomainAlias(PSASQLRecordSet rs)
        {
            DomainAlias al = new DomainAlias();

            al.name = rs["displayName"];
            al.status = this.createStatus(rs["status"]);

            al.mail = new Types.CBoolean(rs["mail"], false);
            al.dns = new Types.CBoolean(rs["dns"], false);
            al.web = new Types.CBoolean(rs["web"], false);

            al.seoRedirect = new Types.CBoolean(rs["seoRedirect"], false);

            al.icp = this.getIcp(rs);
            al.dnsZone = this.dumpDnsZone(rs["dns_zone_id"]);
            if (al.dnsZone != null)
            {
                al.dnsZone.syncWithParent = al.dns;
            }

            return al;
        }

        /// <summary>
        /// Creates and dumps the site application object once per instance. Every later caller,
        /// including each SiteDumpObject, receives the same object.
        /// </summary>
        protected virtual SiteAppDumpObject getDomainSiteApp()
        {
            if (this.m_siteApp == null)
            {
                this.m_siteApp = new SiteAppDumpObject(this.DumpAgent, this.Domain);
                this.m_siteApp.dump();
            }
            return this.m_siteApp;
        }

        /// <summary>
        /// Sites have no FTP users of their own and get an empty list. A failing FTP user is
        /// reported with its id and skipped.
        /// </summary>
        private List<FtpUser> dumpFtpUsers()
        {
            if (this.isSite)
            {
                return new List<FtpUser>();
            }

            this.DumpEnv.addDebug("Dump ftp users");

            List<FtpUser> ftpUsers = new List<FtpUser>();

            using (PSASQLRecordSet rs = this.Db.query("SELECT * FROM `ftp_users` WHERE dom_id = ?", this.Domain.id))
            {
                while (rs.next())
                {
                    string ftpUserId = rs["id"];
                    try
                    {
                        ftpUsers.Add(this.dumpFtpUser(rs));
                    }
                    catch (Exception e)
                    {
                        this.DumpEnv.addWarning(String.Format("Cannot dump ftp user with id '{0}'", ftpUserId), e.Message);
                    }
                }
            }

            return ftpUsers;
        }

        /// <summary>
        /// The FTP user takes the system user's name. A null system user throws here, and
        /// dumpFtpUsers reports that as a warning.
        /// </summary>
        private FtpUser dumpFtpUser(PSASQLRecordSet rs)
        {
            FtpUser fu = new FtpUser();

            fu.sysuser = this.dumpSysUser(rs["sys_user_id"], Domain.name);
            // name is always the same
            fu.name = fu.sysuser.name;

            // permissions
            int permission = 0;
            // The permission column is a bit mask: 1 is read and 2 is write. Example: 3 gives read
            // and write, 2 gives write only. An unparsable value leaves 0, which gives an empty
            // list.
            int.TryParse(rs["permission"], out permission);

            var fupList = new List<Types.FtpUserPermission>();
            if ((permission & 1) != 0) // read
            {
                fupList.Add(Types.FtpUserPermission.read);
            }
            if ((permission & 2) != 0) // write
            {
                fupList.Add(Types.FtpUserPermission.write);
            }

            fu.permission = fupList;

            if (!string.IsNullOrEmpty(rs["external_id"]))
            {
                fu.externalId = rs["external_id"];
            }

            return fu;
        }

        /// <summary>
        /// Returns null for sites and for an empty id. A missing sys_users row throws BUException,
        /// which is caught below together with any other error, turned into a warning, and gives
        /// null.
        /// </summary>
        private SysUser dumpSysUser(string sysUserId, string domainName)
        {
            if (string.IsNullOrEmpty(sysUserId) || this.isSite)
            {
                return null;
            }

            SysUser sysUser = null;

            try
            {
                using (
                    PSASQLRecordSet rs = this.Db.query("SELECT * FROM `sys_users` WHERE `id` = ?", sysUserId))
                {
                    if (rs.next())
                    {
                        sysUser = new SysUser
                        {
                            name = rs["login"],
                            password = this.createAccountPassword(rs["account_id"])
                        };

                        // A quota of "0" or empty is left unset.
                        string quota = rs["quota"];
                        if (!String.IsNullOrEmpty(quota) && quota != "0")
                        {
                            sysUser.quota = quota;
                        }

                        sysUser.shell = rs["shell"];
                        if (string.IsNullOrEmpty(sysUser.shell))
                        {
                            sysUser.shell = null;
                        }

                        // The home directory is stored relative to the domain root, which is
                        // looked up by the domainName argument.
                        sysUser.home = this.getSysUserHomeRelativePath(rs["home"], this.DumpEnv.getDomainRootDir(domainName));
                    }
                    else
                    {
                        throw new BUException(String.Format(
                            "Cannot find system user with id '{0}'",
                            sysUserId));
                    }
                }
            }
            catch (Exception e)
            {
                this.DumpEnv.addWarning("Cannot dump sysuser", e.Message);
            }

            return sysUser;
        }

        /// <summary>
        /// Get subscription system user home directory's representation as 
        /// path relative to vhost root: 
        /// 'sus_home = C:\vhost\vhost.tld\.subs\sus\home' ->
        /// '/.subs/sus/home'.
        /// </summary>
        /// <param name="sysUserHome">System user subscription home full path.</param>
        /// <param name="domainRoot">Domain root directory full path.</param>
        /// <returns>Home directory relative path or null in case failure.</returns>
        private string getSysUserHomeRelativePath(string sysUserHome, string domainRoot)
        {
            if (String.IsNullOrEmpty(sysUserHome))
            {
                return null;
            }
            // path = /.subs/.../
            String path = Path.GetFullPath(sysUserHome + "\\");
            // domain root dir (vhost/domain.name/)
            domainRoot = Path.GetFullPath(domainRoot + "\\");

            // check if domain root directory path coincides with begin of home directory
            if (path.StartsWith(domainRoot, StringComparison.OrdinalIgnoreCase))
            {
                // replace it by forward slash
                path = "/" + path.Substring(domainRoot.Length).TrimEnd('\\');
            }

            // Example: home C:\vhost\a.tld\.subs\x\home with root C:\vhost\a.tld gives
            // "/.subs/x/home". A home equal to the root gives "/". A home outside the root keeps
            // its full path with forward slashes and a trailing slash.
            return path.Replace("\\", "/");
        }

        /// <summary>
        /// Provides certficates data.
        /// </summary>
        /// <returns>Certificates data.</returns>
        private List<Certificate> dumpCertificates(string certRepoId)
        {
            List<Certificate> certs = new List<Certificate>();

            if (!string.IsNullOrEmpty(certRepoId))
            {
                certs.AddRange(this.getCertificatesFormRepository(certRepoId, 
                    new IpDumper(DumpAgent).GetDefaultCertsIds(Domain.id)));
            }

            return certs;
        }

        #region Domain traffic
        private string dumpDomainTraffic()
        {
            this.DumpEnv.addDebug("Dumping domain statistics");
            // Traffic rows come from DomainsTraffic, filtered by this domain id.
            return this.dumpTraffic("DomainsTraffic", "`dom_id` = ?", this.Domain.id);
        }
        #endregion

        /// <summary>
        /// Sites return at once. For a subscription the status is read from the first domains row
        /// matching ascName.
        /// </summary>
        private void dumpWebspaceStatus()
        {
            if (this.isSite)
            {
                return;
            }

            using (PSASQLRecordSet rs = this.Db.query("SELECT webspace_status FROM `domains` WHERE `name` = '?'", this.Domain.ascName))
            {
                rs.next();
                this.Domain.properties.webspaceStatus = this.createStatus(rs["webspace_status"]);
            }
        }

        /// <summary>
        /// Null when the subscription has no permissionsId property. DumpPermissions also treats
        /// "0" as having none.
        /// </summary>
        private string getDomainPermissiosCollectionId()
        {
            if (!this.m_subscriptionProperties.ContainsKey("permissionsId"))
            {
                return null;
            }
            return this.m_subscriptionProperties["permissionsId"];
        }

        /// <summary>
        /// The external id is looked up by guid and set only when the row exists and the value is
        /// non-empty.
        /// </summary>
        private void dumpExternalId()
        {
            // external_id
            using (PSASQLRecordSet rs = this.Db.query("SELECT external_id from domains where guid = '?'", this.Domain.guid))
            {
                if (rs.next() && !String.IsNullOrEmpty(rs["external_id"]))
                {
                    this.Domain.externalId = rs["external_id"];
                }
            }
        }

        /// <summary>
        /// Dumps every site of this webspace in two passes. Sites without a parent come first, then
        /// subdomains, so a subdomain of a site dumped in the first pass can find it as its parent.
        /// Every SiteDumpObject shares the same site application object. With no sites the result
        /// is null.
        /// </summary>
        private Sites dumpSites()
        {
            // Pending mail content is saved before the sites start dumping.
            this.DumpAgent.WaitForMailContentSave();

            this.DumpEnv.addDebug("Dumping webspace sites started");

            var sites = new List<Site>();
            foreach (var id in PsaStructure.GetWebspaceSites(this.Domain.name))
            {
                if (PsaStructure.GetDomainParentId(id) == null)
                {
                    this.DumpEnv.addDebug("Dumping domain site " + id);

                    var domainAppContent = new Site(PsaStructure.GetDomainId(id),
                        id, PsaStructure.GetDomainAscName(id), PsaStructure.GetDomainGuid(id));

                    var siteDumper = new SiteDumpObject(
                        this.DumpAgent, this.Owner, domainAppContent, (Domain)this.Domain, null, this.getDomainSiteApp());

                    siteDumper.dump();

                    sites.Add(domainAppContent);
                }
            }

            foreach (var id in PsaStructure.GetWebspaceSites(this.Domain.name))
            {
                if (PsaStructure.GetDomainParentId(id) != null)
                {
                    this.DumpEnv.addDebug("Dumping subdomain site " + id);

                    var domainParentId = PsaStructure.GetDomainParentId(id);
                    Site domainParentSite = null;

                    // The parent is this subscription when the ids match, otherwise a site already
                    // in the list, otherwise null. A subdomain whose parent is another subdomain
                    // finds it only if that one came earlier in this second pass.
                    if (this.Domain.id == domainParentId )
                    {
                        domainParentSite = this.Domain; // parent is domain itself
                    }
                    else if (sites.Exists(s => s.id == domainParentId))
                    {
                        domainParentSite = sites.Find(s => s.id == domainParentId);  // parent is domain subdomain
                    }

                    var subdomainSite = new Site(PsaStructure.GetDomainId(id), id,
                        PsaStructure.GetDomainAscName(id), PsaStructure.GetDomainGuid(id));

                    var siteDumper = new SiteDumpObject(this.DumpAgent, this.Owner, subdomainSite,
                        (Domain)this.Domain, domainParentSite, this.getDomainSiteApp());

                    siteDumper.dump();

                    sites.Add(subdomainSite);
                }
            }

            if (sites.Count == 0)
            {
                return null;
            }

            var result = new Sites();
            result.site = sites.ToArray();

            this.DumpEnv.addDebug("Dumping webspace sites finished");
            return result;
        }

        /// <summary>
        /// The URL is the forwarding target. Subscriptions also get their web service IPs; sites
        /// get no properties.
        /// </summary>
        private Types.Forwarding dumpForwarding()
        {
            return new Types.Forwarding
            {
                url = this.getForwardingTarget(),
                properties = this.isSite ? null : new Types.Forwarding.Properties
                {
                    ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, Types.ServiceType.web)
                }
            };
        }

        /// <summary>
        /// Returns null when icpStatus is 0 and the permit is empty. Otherwise status holds
        /// icpStatus and the permit is Base64 of its UTF-8 bytes. Example: permit "ab" gives
        /// "YWI=".
        /// </summary>
        private IcpParams getIcp(PSASQLRecordSet rs)
        {
            int ICPStatus = rs.getInt32("icpStatus");
            string ICPPermit = rs["icpPermit"];
            if ((ICPStatus != 0) || (!string.IsNullOrEmpty(ICPPermit)))
            {
                return new IcpParams
                {
                    status = new Types.CBoolean(ICPStatus),
                    permit = Convert.ToBase64String(Encoding.UTF8.GetBytes(ICPPermit))
                };
            }
            return null;
        }

        /// <summary>
        /// Writes every dom_param entry as a name with a Base64 UTF-8 value. Example: value "1"
        /// becomes "MQ==". domParams is set only when at least one entry exists, and properties is
        /// created first if it is missing.
        /// </summary>
        private void dumpDomainParams()
        {
            var domParams = new List<Types.NameValueElement>();
            foreach (var param in this.domainParams)
            {
                domParams.Add(new Types.NameValueElement(param.Key,
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(param.Value)), null));
            }

            if (domParams.Count > 0)
            {
                if (this.Domain.properties == null)
                {
                    this.Domain.properties = new DomainProperties();
                }

                this.Domain.properties.domParams = domParams;
            }
        }

        /// <summary>
        /// Runs the base behaviour, then merges data from the XML document into objects built
        /// earlier. For subscriptions, every db user under each database, the shared db users list,
        /// and the application databases of each webspace site get their ACL and privileges. For
        /// both kinds, the phosting's own applications get the same treatment and its system user
        /// gets its scheduled tasks.
        /// </summary>
        protected override void embedData(object obj, XmlDocument data)
        {
            base.embedData(obj, data);

            if (!this.isSite)
            {
                var dbs = ((Site) this.Domain).databases;
                if ((dbs != null) && (dbs.database != null))
                {
                    foreach (var db in dbs.database)
                    {
                        foreach (var dbUser in db.dbuser)
                        {
                            this.embedDbUserData(dbUser, data);
                        }
                    }

                    if (dbs.dbusers != null)
                    {
                        foreach (var dbUser in dbs.dbusers)
                        {
                            this.embedDbUserData(dbUser, data);
                        }
                    }
                }

                var phost = ((Domain) this.Domain).phosting;
                if ((phost != null) && (phost.sites != null) && (phost.sites.site != null))
                {
                    foreach (var site in phost.sites.site)
                    {
                        if ((site.phosting != null) && (site.phosting.sappInstalled != null))
                        {
                            this.dumpAclForApplicationDatabaseUsers(data, site.phosting.sappInstalled);
                        }
                    }
                }
            }

            // Sites read their phosting through the Site type, while subscriptions use the
            // DomainPhosting held on the Domain.
            var phosting = this.isSite ? Domain.phosting : ((Domain)Domain).phosting;
            if (phosting != null)
            {
                if (phosting.sappInstalled != null)
                {
                    this.dumpAclForApplicationDatabaseUsers(data, phosting.sappInstalled);
                }

                if (phosting.preferences != null && phosting.preferences.sysuser != null)
                {
                    this.embedSysUserData(phosting.preferences.sysuser, data);
                }
            }
        }

        /// <summary>
        /// Replaces the scheduled tasks with the tasks found under the sysuser element whose name
        /// attribute matches, relative to the document element. No match leaves an empty list.
        /// </summary>
        private void embedSysUserData(SysUser sysUser, XmlDocument data)
        {
            // scheduled tasks
            sysUser.scheduledTasks = new List<ScheduledTask>();
            foreach (System.Xml.XmlElement tsk in data.DocumentElement.SelectNodes(
                String.Format("sysuser[@name = '{0}']/scheduled-tasks/scheduled-task", sysUser.name)))
            {
                sysUser.scheduledTasks.Add(new ScheduledTaskDumper(this.DumpAgent).dumpScheduledTask(tsk));
            }
        }

        /// <summary>
        /// Replaces the ACL and privileges of the db user with the entries found under the user
        /// element whose id matches. Each host element's text becomes one ACL entry. A privilege
        /// that cannot be built is reported and skipped. An empty result is only logged as debug.
        /// </summary>
        private void embedDbUserData(DbUser dbUser, XmlDocument data)
        {
            // acl
            dbUser.acl = new List<string>();
            foreach(XmlElement host in data.DocumentElement.SelectNodes(String.Format("database-users/user[@id = '{0}']/acl/host", dbUser.id)))
            {
                dbUser.acl.Add(host.InnerText);
            }

            if (dbUser.acl.Count == 0)
            {
                this.DumpEnv.addDebug(string.Format(
                    "XPath database-users/user[@id = '{0}']/acl/host returns nothing for DB user {1}", dbUser.id, dbUser.name));
            }

            // privileges
            dbUser.privileges = new List<DbUserPrivilege>();
            foreach (XmlElement priv in data.DocumentElement.SelectNodes(String.Format("database-users/user[@id = '{0}']/privileges/privilege", dbUser.id)))
            {
                try
                {
                    dbUser.privileges.Add(new DbUserPrivilege
                    {
                        name = priv.GetAttribute("name"),
                        granted = new Types.CBoolean(priv.GetAttribute("granted"))
                    });
                }
                catch (Exception e)
                {
                    this.DumpEnv.addDebug(string.Format(
                        "Unable to dump the priveledge of database user '{0}'", dbUser.name), e.ToString());

                    this.DumpEnv.addWarning(string.Format(
                        "Unable to dump the priveledge of database user '{0}'", dbUser.name), e.Message);
                }
            }

            if (dbUser.privileges.Count == 0)
            {
                this.DumpEnv.addDebug(string.Format(
                    "XPath database-users/user[@id = '{0}']/privileges/privilege returns nothing for DB user {1}", dbUser.id, dbUser.name));
            }
        }

        /// <summary>
        /// Visits every db user of every database of every application that has databases.
        /// Applications and databases without them are skipped.
        /// </summary>
        private void dumpAclForApplicationDatabaseUsers(XmlDocument data, List<SappInstalled> applications)
        {
            foreach (var database in applications.Where(app => app.database != null).
                SelectMany(app => app.database.Where(db => db.dbuser != null)))
            {
                foreach (var dbUser in database.dbuser)
                {
                    this.embedDbUserData(dbUser, data);
                }
            }
        }

        /// <summary>
        /// Reads scripting flags from a hosting or web_users row, with false as the default for
        /// booleans. webuser drops managed_runtime_version, ssi_html and webdeploy. sbdOnSubFolder
        /// drops asp_dot_net and managed_runtime_version. Every caller in this class passes false
        /// for sbdOnSubFolder. Any error is reported and gives null.
        /// </summary>
        private Scripting dumpScriptingFromRS(PSASQLRecordSet rs, bool webuser, bool sbdOnSubFolder)
        {
            try
            {
                var scripting = new Scripting
                {
                    asp = new Types.CBoolean(rs["asp"], false),
                    perl = new Types.CBoolean(rs["perl"], false),
                    python = new Types.CBoolean(rs["python"], false),
                    ssi = new Types.CBoolean(rs["ssi"], false),
                    // write_modify
                    write_modify = rs["write_modify"],

                    cgi = new Types.CBoolean(rs["cgi"], false),
                };

                //scripting/aspDotNet
                if (!sbdOnSubFolder)
                {
                    scripting.asp_dot_net = new Types.CBoolean(rs["asp_dot_net"], false);
                }

                //scripting/managedRuntimeVersion
                if (!webuser && !sbdOnSubFolder)
                {
                    scripting.managed_runtime_version = rs["managed_runtime_version"];
                }

                // An empty runtime version is stored as null.
                if (String.IsNullOrEmpty(scripting.managed_runtime_version))
                {
                    scripting.managed_runtime_version = null;
                }

                if (!webuser)
                {
                    scripting.ssi_html = new Types.CBoolean(rs["ssi_html"], false);
                    scripting.webdeploy = rs["webdeploy"];
                }

                // PHP handling runs last, after the other flags are set on the same object.
                this.dumpPhpScriptingFromRS(rs, webuser, scripting);

                return scripting;
            }
            catch (Exception e)
            {
                this.DumpEnv.addDebug("Cannot dump scripting settings", e.ToString());
                this.DumpEnv.addWarning("Cannot dump scripting settings", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets php, and when PHP is on and the row is not a web user's, copies the handler id,
        /// type and version from the handler map entry keyed by php_handler_id. Keys missing from
        /// that entry become empty strings. An id absent from the map leaves the handler fields
        /// unset.
        /// </summary>
        private void dumpPhpScriptingFromRS(PSASQLRecordSet rs, bool webuser, Scripting script)
        {
            
            // php handler
            if (!this.checkPhpScriptingEnabled(rs, script))
            {
                return;
            }
            
            if (!webuser)
            {
                // php handler
                Dictionary<string, Dictionary<string, string>> phpHandlers = 
                    psadumpagent.DumpEnv.CommonDumpFunction.GetPhpHandlers(this.DumpEnv);
                if (phpHandlers != null && phpHandlers.ContainsKey(rs["php_handler_id"]))
                {
                    Dictionary<string, string> handlerInfo = phpHandlers[rs["php_handler_id"]];
                    script.php_handler_id = handlerInfo.ContainsKey("id") ? handlerInfo["id"] : String.Empty;
                    script.php_handler_type = new Types.PhpHandlerTypeEntity(handlerInfo.ContainsKey("type")
                        ? handlerInfo["type"] : String.Empty);
                    script.php_version = handlerInfo.ContainsKey("version") ? handlerInfo["version"] : String.Empty;
                }                
            }

        }

        /// <summary>
        /// Stores the php flag. When it is false or null, the handler type, version and isapi
        /// fields are cleared and false is returned, so no handler details are dumped.
        /// </summary>
        private bool checkPhpScriptingEnabled(PSASQLRecordSet rs, Scripting script)
        {
            // php
            script.php = new Types.CBoolean(rs["php"], false);

            if (null == script.php || !script.php.Value)
            {
                script.php_handler_type = null;
                script.php_version = null;
                script.php_isapi = null;
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Limits are dumped only when the subscription has a limitsId. The decomposition rule
        /// comes from dom_param when present, otherwise null. The overuse policy is derived from
        /// the subscription properties. It is virtual, so a derived class may replace it.
        /// </summary>
        protected virtual void DumpLimits()
        {
            var limitsId = this.getDomainLimitsCollectionId();
            if (String.IsNullOrEmpty(limitsId))
            {
                return;
            }

            this.DumpEnv.addDebug("Dump domain limits");

            var domainLimitsDecompositionRule = this.domainParams.ContainsKey(PARAM_DECOMPOSITIONRULE) ? this.domainParams[PARAM_DECOMPOSITIONRULE] : null;

            this.Domain.limitsAndPermissions.limit = this.getLimits(limitsId,
                domainLimitsDecompositionRule, this.DumpAgent.DumpersFactory.OverusePolicyDumper.getOverusePolicy(this.m_subscriptionProperties));
        }

        /// <summary>
        /// A missing, empty or "0" permissions collection id leaves permissions unset. It is
        /// virtual, so a derived class may replace it.
        /// </summary>
        protected virtual void DumpPermissions()
        {
            var permissionsId = this.getDomainPermissiosCollectionId();
            if (String.IsNullOrEmpty(permissionsId) || "0" == permissionsId)
            {
                return;
            }
            this.DumpEnv.addDebug("Dump domain permissions");

            this.Domain.limitsAndPermissions.permission = this.getPermissions(permissionsId);
        }

        /// <summary>
        /// Returns list of certificate objects of current (sub)domain
        /// </summary>
        protected virtual List<Certificate> GetCertificates()
        {
            return this.Domain.certificates ?? new List<Certificate>();
        }
        #endregion
    }

    #endregion
}
