/*
 * Site-level counterpart of the domain dump object. It adds service IP lists to mailing list and
 * Tomcat sections and moves their status into properties. It also builds forwarding sections from
 * the forwarding target, takes default certificates from the service IP tables and reads the
 * subdomain HTTPS flag. Unlike the domain object, its forwarding section gets no properties or IP
 * list.
 */
using System.Collections.Generic;
using psadumpschema.Types;
using psadumpagent;
using psadumpschema;
using psa9dumpagent;
using psa100dumpagent;
using psa102dumpagent.Dumpers;
using psa101dumpagent;

namespace psa102dumpagent
{
	public class SiteDumpObject : psa101dumpagent.SiteDumpObject
	{
		public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, SiteAppDumpObject webspaceSiteApps)
			:base(dumpAgent, owner, site, webspace, webspaceSiteApps)
		{}

		protected override void dumpShosting()
		{
			Domain.shostingObject = dumpForwarding();
		}

		protected override void dumpFhosting()
		{
			Domain.fhostingObject = dumpForwarding();
		}

		protected Forwarding dumpForwarding()
		{
			Forwarding fw = new Forwarding();
			fw.url = getForwardingTarget(Domain);
			// Only url is set, so properties stay unset.
			return fw;
		}

		protected override List<string> getDefaultCertsIds()
		{
			// Returns certificates for every service of this site's domain id, with no filter on
			// service type.
			return new IpDumper(DumpAgent).GetDefaultCertsIds(Domain.id);
		}

		protected override void fillSubdomainGeneralSettings(Phosting phosting, psadumpschema.Subdomain subdom, PSASQLRecordSet rs)
		{
			base.fillSubdomainGeneralSettings(phosting, subdom, rs);
			subdom.https = new CBoolean(rs["ssl"], false); 
		}

		protected override MailLists dumpMailLists()
		{
			MailLists lists = base.dumpMailLists();
			if (lists != null)
			{
				if (lists.properties == null)
					lists.properties = new DomainServiceProperties();

				lists.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.maillist);
				lists.properties.status = lists.status;
				// Status is cleared here after being moved into properties, so it is written in
				// only one place.
				lists.status = null;
			}

			return lists;
		}

		protected override Tomcat dumpTomCat()
		{
			Tomcat tomCat = base.dumpTomCat();
			if (tomCat != null)
			{
				if (tomCat.properties == null)
					tomCat.properties = new DomainServiceProperties();

				tomCat.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.tomcat);
				tomCat.properties.status = tomCat.status;
				tomCat.status = null;
			}
			return tomCat;
		}
	}
}
