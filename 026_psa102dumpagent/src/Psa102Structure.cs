/*
 * Marks domains that have physical hosting or forwarding as hosted and records their web service
 * IP addresses, counting only domains whose client login is not empty. Both fill methods run one
 * query each through a shared row handler.
 */
using psa9dumpagent;
using psadumpagent;
using psadumpschema.Types;
using psa102dumpagent.Dumpers;

namespace psa102dumpagent
{
	public class Psa102Structure : psa100dumpagent.Psa100Structure
	{
		/// <summary>
		/// Kept because IpDumper needs the agent, while the base constructor receives only DumpEnv.
		/// </summary>
		private Psa102DumpAgent m_dumpAgent;
		public Psa102Structure(Psa102DumpAgent dumpAgent)
			: base(dumpAgent.DumpEnv)
		{
			m_dumpAgent = dumpAgent;
		}

		protected override void fillPhysicalHostingInfo()
		{
			fillDataFromHostingQuery("select d.`displayName` FROM domains d, hosting h, clients c WHERE h.`dom_id` = d.`id` AND d.`cl_id` = c.`id` AND c.`login` <> ''");
		}

		protected override void fillForwardingInfo()
		{
			fillDataFromHostingQuery("select d.`displayName` FROM domains d, forwarding f, clients c WHERE f.`dom_id` = d.`id` AND d.`cl_id` = c.`id` AND c.`login` <> ''");
		}

		private void fillDataFromHostingQuery(string query)
		{
			using (PSASQLRecordSet rs = Env.db.query(query))
			{
				while (rs.next())
				{
					// Column 0 holds the display name used as the key for getDomainData. The web
					// IPs are then fetched by the entry's id, which costs one extra query per row.
					Psa9Structure.DomainData data = getDomainData(rs[0]);
					data.hasHosting = true;
					data.ips = new IpDumper(m_dumpAgent).GetServiceIps(data.id, ServiceType.web);
				}
			}
		}
	}
}
