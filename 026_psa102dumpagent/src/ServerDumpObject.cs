/*
 * Supplies a domain's default certificate ids at server level by finding the certificates attached
 * to IP addresses of the domain's web service.
 */
using System.Collections.Generic;
using psadumpschema;
using psa9dumpagent;
using psadumpagent;
using System.IO.Compression;
using psa101dumpagent;

namespace psa102dumpagent
{
	public class ServerDumpObject : psa101dumpagent.ServerDumpObject
	{
		public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, psadumpschema.Server server)
			:base(dumpAgent, owner, server)
		{}

		/// <summary>
		/// Unlike IpDumper.GetDefaultCertsIds, this is restricted to type 'web'. An id repeats once
		/// per matching address, and the list is empty when nothing matches.
		/// </summary>
		protected override List<string> getDomainDefaultCertsIds(string id)
		{
			List<string> result = new List<string>();

			using (PSASQLRecordSet rs = Db.query("SELECT c.id FROM DomainServices ds, IpAddressesCollections coll, IP_Addresses ip, certificates c WHERE c.id = ip.ssl_certificate_id AND ds.dom_id = ? AND ds.type = 'web' AND ds.ipCollectionId = coll.ipCollectionId AND coll.ipAddressId = ip.id", id))
			{
				while (rs.next())
					result.Add(rs["id"]);
			}

			return result;
		}
	}
}
