/*
 * Extends the previous domain dump object so that each service section of a domain carries the IP
 * addresses bound to that service. Mail, mailing list, Tomcat and physical hosting sections are
 * built by the base methods, and each then gets an ip list from a new IpDumper. Forwarding
 * sections are built here from the forwarding target plus the web IPs. Default certificate ids
 * come from the service IP tables, and the subdomain HTTPS flag comes from the subdomain record
 * set.
 */
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa101dumpagent;
using psa102dumpagent.Dumpers;

namespace psa102dumpagent
{
	public class PSADomainObject : psa101dumpagent.PSADomainObject
	{
		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, psadumpschema.Domain domain)
			:base(dumpAgent, owner,domain)
		{}

		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, psadumpschema.Site site, psadumpschema.Domain webspace)
			: base(dumpAgent, owner, site, webspace)
		{
			
		}

		protected override void dumpMailSystem(psadumpschema.Mailsystem mailSystem)
		{
			base.dumpMailSystem(mailSystem);
			// Runs after the base call, so it replaces any ip list the base set.
			mailSystem.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.mail);
		}

		protected override psadumpschema.MailLists dumpMailLists()
		{
			psadumpschema.MailLists lists = base.dumpMailLists();
			if (lists != null)
			{
				// Properties may be absent, so they are created before the ip and status are
				// written into them.
				if (lists.properties == null)
					lists.properties = new DomainServiceProperties();

				lists.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.maillist);
				// Status is moved rather than copied: it goes into properties and is then cleared
				// on the list itself.
				lists.properties.status = lists.status;
				lists.status = null;
			}
			return lists;
		}

		protected override psadumpschema.Tomcat dumpTomCat()
		{
			psadumpschema.Tomcat tomCat = base.dumpTomCat();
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

		/// <summary>
		/// Standard and frame forwarding share one builder, and each replaces the base output
		/// instead of extending it.
		/// </summary>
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
			fw.properties = new Forwarding.Properties();
			// A forwarding section reports the domain's web service addresses.
			fw.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.web);
			return fw;
		}

		protected override void dumpPhosting()
		{
			base.dumpPhosting();
			// Domain is cast to the schema Domain type to reach its phosting section.
			Phosting phosting = ((psadumpschema.Domain)Domain).phosting;
			if (phosting.properties == null)
				phosting.properties = new PhostingProperties();

			phosting.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.web);
		}

		protected override List<string> getDefaultCertsIds()
		{
			return new IpDumper(DumpAgent).GetDefaultCertsIds(Domain.id);
		}

		protected override void dumpDomainIpAddresses()
		{
			// Replaces any ip list already on the properties. Each address from the structure
			// lookup is converted by dumpDomainIp.
			Domain.properties.ip = new List<Ip>();
			foreach (string ipaddr in PsaStructure.GetDomainIps(Domain.name))
			{
				Domain.properties.ip.Add(dumpDomainIp(ipaddr));
			}
		}

		protected override void fillSubdomainGeneralSettings(Phosting phosting, psadumpschema.Subdomain subdom, PSASQLRecordSet rs)
		{
			base.fillSubdomainGeneralSettings(phosting, subdom, rs);
			// Reads the ssl column of the same record set, with false passed as the CBoolean's
			// second argument.
			subdom.https = new CBoolean(rs["ssl"], false); 
		}
	}
}
