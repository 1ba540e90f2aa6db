/*
 * Resolves the IP addresses that a domain's services are bound to, by joining DomainServices to
 * its IP address collection and then to IP_Addresses. DumpServiceIps wraps the addresses for one
 * service type in schema Ip entries and gets each IP's type for the account that owns the domain.
 * GetDefaultCertsIds uses the same join to find the certificate ids attached to those IPs.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent.Dumpers
{
    sealed internal class IpDumper : Dumper
    {
        public IpDumper(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        {
        }

        public List<Ip> DumpServiceIps(Site serviceOwner, ServiceType serviceType)
        {
            // Only Domain owners are handled; any other Site gives null, not an empty list.
            if (!(serviceOwner is Domain))
                return null;

            List<Ip> oDomainIps = new List<Ip>();
            try
            {
                // The owner account is looked up by domain name, and each IP's type is then
                // resolved for that account.
                string accountName = DumpEnv.PsaStructure.GetAccountNameFromId(DumpEnv.PsaStructure.GetDomainOwnerId(serviceOwner.name));
                List<string> domainIps = GetServiceIps(serviceOwner.id, serviceType);

                foreach (string domainIp in domainIps)
                {

                    var oDomainIp = new Ip();
                    oDomainIp.ipAddress = new CIpAddress(domainIp);
                    oDomainIp.ipType = new IpTypeEntity(DumpEnv.PsaStructure.GetAccountIpType(accountName, domainIp));
                    oDomainIps.Add(oDomainIp);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only, and the addresses gathered so far are
                // still returned.
                DumpEnv.addDebug(String.Format("Unable to dump IP addresses for {0} service", serviceType.ToString().ToLowerInvariant()), ex.ToString());
            }
            return oDomainIps;
        }

        /// <summary>
        /// The service type is matched by its enum name in lowercase.
        /// </summary>
        public List<String> GetServiceIps(String serviceOwnerId, ServiceType serviceType)
        {
            string query = "SELECT `IP_Addresses`.`ip_address` " +
                "FROM `DomainServices`, `IpAddressesCollections`, `IP_Addresses` " +
                "WHERE `DomainServices`.`ipCollectionId` = `IpAddressesCollections`.`ipCollectionId` " +
                "AND `IpAddressesCollections`.`ipAddressId` = `IP_Addresses`.`id` " +
                "AND `DomainServices`.`dom_id` = ? AND `DomainServices`.`type` = '?'";
            List<String> result = new List<String>();
            using (PSASQLRecordSet ipRs = Db.query(query, serviceOwnerId, serviceType.ToString().ToLowerInvariant()))
            {
                while (ipRs.next())
                {
                    result.Add(ipRs["ip_address"]);
                }
            }
            return result;
        }

        /// <summary>
        /// No service type filter is applied, so certificates from all of the domain's services are
        /// returned. Without DISTINCT, an id can repeat when several joined rows lead to the same
        /// certificate.
        /// </summary>
        public List<String> GetDefaultCertsIds(String serviceOwnerId)
        {
            string query = "SELECT certificates.id " +
                "FROM IP_Addresses, certificates, DomainServices, IpAddressesCollections " +
                "WHERE DomainServices.ipCollectionId = IpAddressesCollections.ipCollectionId " +
                "AND IpAddressesCollections.ipAddressId = IP_Addresses.id " +
                "AND IP_Addresses.ssl_certificate_id = certificates.id " +
                "AND DomainServices.dom_id = ?";

            List<String> result = new List<String>();

            using (PSASQLRecordSet ipRs = Db.query(query, serviceOwnerId))
            {
                while (ipRs.next())
                {
                    result.Add(ipRs["id"]);
                }
            }

            return result;
        }
    }
}
