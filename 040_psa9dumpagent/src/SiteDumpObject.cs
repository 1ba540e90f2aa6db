/*
 * Dumps one site inside a webspace by running the domain dump of PSADomainObject with
 * site-specific overrides. Site applications come from the SiteAppDumpObject shared with the
 * webspace. Limits and permissions are not dumped, and the vhost step adds nothing. The extra-data
 * step adds the parent domain name. Hosting content is taken from the webspace's vhost directory,
 * and certificates fall back to the parent domain's.
 */
using System;
using System.Collections.Generic;

using psadumpschema;
using Types = psadumpschema.Types;

using psadumpagent;

namespace psa9dumpagent
{
    internal class SiteDumpObject : PSADomainObject
    {
        Site m_parentDomain;
        SiteAppDumpObject m_webspaceSiteApps;

        public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, psadumpschema.Domain webspace, Site parentDomain, SiteAppDumpObject webspaceSiteApps)
            : base(dumpAgent, owner, site, webspace)
        {
            m_parentDomain = parentDomain;
            m_webspaceSiteApps = webspaceSiteApps;
        }

        /// <summary>
        /// Returns the webspace's dump object instead of creating one, so this site's applications
        /// come from the instances already grouped by vhost name there.
        /// </summary>
        protected override SiteAppDumpObject getDomainSiteApp()
        {
            return m_webspaceSiteApps;
        }

        protected override List<Limit> getLimits(String limitId, String decompositionRule, string overusePolicy)
        {
            return null;
        }

        protected override void addDomainVhost(Site domain, Phosting phosting, string vhostPath)
        {
        }

        /// <summary>
        /// A failed parent lookup is ignored and leaves parentDomainName unset; the subdomain data
        /// is embedded in any case.
        /// </summary>
        protected override void dumpDomainExtra()
        {
            base.dumpDomainExtra();

            PSASQLRecordSet parentDomainRecord = null;
            try
            {
                parentDomainRecord = Db.query("SELECT d2.name AS parentDomainName, d2.displayName AS parentDomainDisplayName FROM domains d1 left join domains d2 on d1.parentDomainId = d2.id where d1.name = '?'",
                                              Domain.ascName);

                using (parentDomainRecord)
                {
                    string name = null;

                    // Only the first row is read, and an empty parent name keeps the current
                    // value.
                    parentDomainRecord.next();

                    name = parentDomainRecord["parentDomainName"];

                    if (!String.IsNullOrEmpty(name))
                    {
                        Domain.parentDomainName = name;
                    }
                }
            }
            catch (Exception e)
            {
                DumpEnv.ignoreException(e);
                if (null != parentDomainRecord) parentDomainRecord.Dispose(); 
            }

            getAndEmbedData(Domain, CommonEnv.BackupObjectType.Subdomain, Domain.ascName, Domain.ascName);
        }

        /// <summary>
        /// Virtual directories and error documents are dumped for this site. Statistics and logs
        /// then come from the webspace's root directory, and a missing directory ends the method
        /// with a warning.
        /// </summary>
        protected override void dumpPhostingContent(Phosting ret)
        {
            DumpEnv.addDebug("Dump site phosting content");

            String vdirs = DumpEnv.DumpFunction.dumpVirtualDirs(Domain.name, null);
            if (!String.IsNullOrWhiteSpace(vdirs))
            {
                ret.preferences.virtualDirs = new Types.EmbeddedXml<String>(vdirs);
            }

            // Error documents are dumped only when the errdocs flag is present and true.
            if (null != ret.errdocs && ret.errdocs.Value)
            {
                string errdocs = DumpEnv.DumpFunction.dumpErrorDocs(Domain.name, null);
                if (!String.IsNullOrEmpty(errdocs))
                {
                    addStringDataToContent(ret, Types.CidType.cid_errdocs, new string[] { errdocs }, ret, "errdocscfg");
                }
            }

            var subdomData = ((Site)m_webspace).name;
            var subdomDir = DumpEnv.getDomainRootDir(subdomData);
            if(!System.IO.Directory.Exists(subdomDir))
            {
                DumpEnv.addWarning(String.Format("Vhost dir {0} of domain {1} does not exist", subdomDir, Domain.name));
                return;
            }

            // Statistics sit under the webspace root in a folder named for this site, while logs
            // use the webspace's logs folder and the webspace's phosting.
            dumpHostStatisticsContent(System.IO.Path.Combine(subdomDir, ".zalnotor/statistics/" + Domain.name), ret);
            dumpHostLogsContent(System.IO.Path.Combine(subdomDir, "logs"), ret, m_webspace.phosting);
        }

        protected override Types.IEmbeddedElement<Types.DynamicIpSecurity> dumpDynamicIpSecurity()
        {
            DumpEnv.addDebug("Dump site dynamic IP security");

            using (PSASQLRecordSet result = Db.query("SELECT * FROM `DynamicIpSecurity` WHERE `dom_id` = ?", 
                Domain.id))
            {
                // Without a row for this site, no dynamic IP security section is produced.
                if (!result.next())
                {
                    return null;
                }

                // Each flag is true only when its column holds the text 1.
                Types.DynamicIpSecurity ret = new Types.DynamicIpSecurity
                {
                    DenyByConcurrentRequests = new Types.CBoolean(result["isDenyByConcurrentRequests"] == "1"),
                    MaxConcurrentRequests = Convert.ToUInt32(result["maxConcurrentRequests"]),
                    DenyByRequestRate = new Types.CBoolean(result["isDenyByRequestRate"] == "1"),
                    MaxRequests = Convert.ToUInt32(result["maxRequests"]),
                    RequestInterval = Convert.ToUInt32(result["requestInterval"])
                };

                return new Types.EmbeddedValue<Types.DynamicIpSecurity>(ret);
            }
        }

        protected override void DumpLimits()
        {
        }

        protected override void DumpPermissions()
        {
        }

        /// <summary>
        /// The site's own list wins, even when empty. Otherwise the parent's list is used, and
        /// without either an empty list is returned.
        /// </summary>
        protected override List<Certificate> GetCertificates()
        {
            var certificates = Domain.certificates;


            if (certificates != null)
            {
                return certificates;
            }

            if (m_parentDomain != null && m_parentDomain.certificates != null)
            {
                return m_parentDomain.certificates;
            }

            return new List<Certificate>();
        }
    }
}
