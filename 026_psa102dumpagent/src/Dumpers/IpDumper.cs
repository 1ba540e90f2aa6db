/*
 * Collects the IP addresses bound to a domain's services by joining the DomainServices,
 * IpAddressesCollections and IP_Addresses tables, and the ids of certificates attached to those
 * addresses. DumpServiceIps wraps GetServiceIps and turns each address string into an Ip that
 * carries the owning account's IP type. The dumper uses the Db and DumpEnv it gets from its base
 * class.
 */
using System;
using System.Collections.Generic;
using psa9dumpagent.Dumpers;
using psa9dumpagent;
using psadumpschema.Types;
using psadumpagent;
using psadumpschema;

namespace psa102dumpagent.Dumpers
{
	sealed class IpDumper: Dumper
	{
		public IpDumper(Psa9DumpAgent dumpAgent): base(dumpAgent){}

		/// <summary>
		/// A non-Domain owner gets null. For a Domain whose lookup fails, the result is the list
		/// built before the exception, which may be empty.
		/// </summary>
		public List<Ip> DumpServiceIps(Site serviceOwner, ServiceType serviceType)
		{
			if (!(serviceOwner is Domain))
				return null;
				
			List<Ip> ips = new List<Ip>();

			try
			{
				// The IP type is looked up per account, so the domain's owner id is resolved to an
				// account name once, before the loop.
				string ownerId = DumpEnv.PsaStructure.GetAccountNameFromId(DumpEnv.PsaStructure.GetDomainOwnerId(serviceOwner.name));

				foreach (string ipAddr in GetServiceIps(serviceOwner.id, serviceType))
				{
					Ip ip = new Ip();
					ip.ipAddress = new CIpAddress(ipAddr);
					ip.ipType = new IpTypeEntity(DumpEnv.PsaStructure.GetAccountIpType(ownerId, ipAddr));
					ips.Add(ip);
				}
			}
			catch (Exception e)
			{
				// A failure is only logged as debug output, not rethrown. The service name is
				// lowercased, so ServiceType.mail gives "mail".
				DumpEnv.addDebug(string.Format("Unable to dump IP addresses for {0} service", serviceType.ToString().ToLowerInvariant()), e.ToString());
			}

			return ips;
		}

		/// <summary>
		/// Returns raw address strings for one service type of one domain. The type is matched by
		/// its lowercased enum name, and an empty list means no rows matched.
		/// </summary>
		public List<string> GetServiceIps(string serviceOwnerId, ServiceType serviceType)
		{
			List<string> result = new List<string>();
			using (PSASQLRecordSet rs = Db.query("SELECT `IP_Addresses`.`ip_address` FROM `DomainServices`, `IpAddressesCollections`, `IP_Addresses` WHERE `DomainServices`.`ipCollectionId` = `IpAddressesCollections`.`ipCollectionId` AND `IpAddressesCollections`.`ipAddressId` = `IP_Addresses`.`id` AND `DomainServices`.`dom_id` = ? AND `DomainServices`.`type` = '?'", serviceOwnerId, serviceType.ToString().ToLowerInvariant()))
			{
				while (rs.next())
				{
					result.Add(rs["ip_address"]);
				}
			}

			return result;
		}

		/// <summary>
		/// Unlike GetServiceIps, this query has no service-type filter, so it returns certificates
		/// on addresses of every service of the domain. An id appears once per matching row, so it
		/// can repeat.
		/// </summary>
		public List<string> GetDefaultCertsIds(string serviceOwnerId)
		{
			List<string> result = new List<string>();

			using(PSASQLRecordSet rs = Db.query("SELECT certificates.id FROM IP_Addresses, certificates, DomainServices, IpAddressesCollections WHERE DomainServices.ipCollectionId = IpAddressesCollections.ipCollectionId AND IpAddressesCollections.ipAddressId = IP_Addresses.id AND IP_Addresses.ssl_certificate_id = certificates.id AND DomainServices.dom_id = ?", serviceOwnerId))
			{
				while(rs.next())
					result.Add(rs["id"]);
			}

			return result;
		}
	}
}
