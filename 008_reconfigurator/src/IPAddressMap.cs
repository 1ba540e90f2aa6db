/*
 * Pairs each current server IP address with the address it should become, checks every proposed
 * change and collects the domains it affects. IPAddressMapping.Create loads the addresses from the
 * database and wraps each one in an IPAddressMap whose New starts as a copy of Old. Callers then
 * assign New, which checks address family and DHCP state, and sort the list with the comparers
 * below. Each map's domain list comes from queries keyed by the new address and the old address
 * id, so building maps needs a reachable ReconfigureIP.Instance.Db. SqlText escapes the values
 * placed into those queries.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using psaobsolete;

namespace reconfigurator
{
    internal static class SqlText
    {
        /// <summary>
        /// Backslashes are doubled before quotes are escaped; in the other order, the backslash
        /// added before a quote would itself be doubled and leave the quote bare. For example, it's
        /// becomes it\'s, and null becomes an empty string.
        /// </summary>
        public static string Escape(string value)
        {
            if (value == null)
                return "";
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }

    public class IPAddressMap
    {
        /// <summary>
        /// Both sides start as empty placeholders (no name, IPAddress.None, a zero-length mask)
        /// until a constructor replaces them.
        /// </summary>
        protected InterfaceIPAddress m_old = new InterfaceIPAddress();
        protected InterfaceIPAddress m_new = new InterfaceIPAddress();
        protected bool m_checked = false;
        protected ArrayList m_domains = new ArrayList();

        public IPAddressMap() { }

        /// <summary>
        /// New is a separate object carrying Old's name, address, mask, sharing flag, ids and
        /// Exists, with share count -1, so the map starts unmapped until New is assigned.
        /// </summary>
        public IPAddressMap(InterfaceIPAddress _old) 
            : this(_old, new InterfaceIPAddress(_old.Name, _old.Address, _old.Mask,
                                                -1, _old.ShareIp,
                                                _old.Id, _old.CertificateId, _old.DefaultDomainId, _old.Exists))
        { }

        public IPAddressMap(InterfaceIPAddress _old, InterfaceIPAddress _new)
        {
            m_old = _old;
            m_new = _new;
            // Runs three database queries during construction, so every map already holds its
            // domain list.
            UpdateDomainsList();
        }

        public bool Mapped
        {
            get { return !Old.Address.Equals(New.Address) || !Old.Mask.Equals(New.Mask) || Old.Name != New.Name; }
        } 

        public InterfaceIPAddress Old
        {
            get { return m_old; }
        }

        public InterfaceIPAddress New
        {
            get { return m_new; }
            set 
            {
                // Any switch between IPv4 and IPv6 is refused, whatever else matches.
                if (m_old.IsIPv6 == value.IsIPv6)
                {
                    // The DHCP checks run only when the address, mask length or name actually
                    // changes, so assigning a value equal to Old is always accepted.
                    if (!m_old.Address.Equals(value.Address) || !m_old.Mask.Equals(value.Mask) || m_old.Name != value.Name)
                    {
                        // An existing old address cannot be moved off an interface that takes its
                        // addresses by DHCP, and a new address that does not yet exist cannot be
                        // placed on such an interface.
                        if (m_old.Exists && ReconfigureIP.Dhcp.Enabled(m_old))
                            throw new Exception(string.Format("IP address '{0}' can't be mapped to IP '{1}' because automatic {2} address obtaining is enabed on interface {3}",
                                                m_old.FullAddress, value.FullAddress, m_old.IsIPv6 ? "IPv6" : "IP", m_old.Name));
                        if (!value.Exists && ReconfigureIP.Dhcp.Enabled(value))
                            throw new Exception(string.Format("IP address '{0}' can't be mapped to IP '{1}' because automatic {2} address obtaining is enabed on interface {3}",
                                                m_old.FullAddress, value.FullAddress, value.IsIPv6 ? "IPv6" : "IP", value.Name));
                    }
                    // Assigning New does not refresh the domain list; UpdateDomainsList must be
                    // called again for its first query to use the new address.
                    m_new = value;
                }
                else
                {
                    throw new Exception(string.Format("IP address '{0}' can't be mapped to IP '{1}' because changing type between IPv4 and IPv6 is restricted",
                                        m_old.FullAddress, value.FullAddress));
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from three sources in order. First come domains whose DNS zone has a
        /// record valued with the new address; then forwarding and hosting domains whose web
        /// service uses an IP collection containing the old address id. DISTINCT removes repeats in
        /// the first query, while rows from the later two are skipped when a domain with the same
        /// name, compared without case, is already listed.
        /// </summary>
        public void UpdateDomainsList()
        {
            m_domains.Clear();
            PSAMySQLRecordSet rs;
            // The recordset variable is reused; each using block disposes its own result before
            // the next query opens.
            using (rs = ReconfigureIP.Instance.Db.query(
                    "SELECT DISTINCT domains.name, domains.id FROM domains INNER JOIN dns_recs ON " +
                    $"domains.dns_zone_id = dns_recs.dns_zone_id WHERE dns_recs.val = '{SqlText.Escape(m_new.Address.ToString())}'" ))
            {
                while (rs.next())
                    m_domains.Add( new DomainInfo( rs[0], rs[1] ) );
            }
            using (rs = ReconfigureIP.Instance.Db.query(
                 "SELECT d.name, d.id FROM domains d " +
                 "JOIN forwarding f ON (d.id = f.dom_id) " +
                 "JOIN domainservices ds ON (d.id = ds.dom_id AND ds.type = 'web') " +
                 "JOIN IpCollections ipc ON (ipc.id = ds.ipCollectionId) " +
                 "JOIN IpAddressesCollections ipac ON (ipc.id = ipac.ipCollectionId) " +
                 "WHERE ipac.ipAddressId = '" + SqlText.Escape(m_old.Id) + "'"))
            {
                while (rs.next())
                {
                    bool found = false;
                    // This linear scan makes merging cost one pass over the current list for every
                    // returned row.
                    foreach (DomainInfo domInfo in m_domains)
                    {
                        if (String.Compare(domInfo.Name, rs[0], true) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        m_domains.Add(new DomainInfo(rs[0], rs[1]));
                }
            }
            using (rs = ReconfigureIP.Instance.Db.query(
                 "SELECT d.name, d.id FROM domains d " +
                 "JOIN hosting h ON (d.id = h.dom_id) " +
                 "JOIN domainservices ds ON (d.id = ds.dom_id AND ds.type = 'web') " +
                 "JOIN IpCollections ipc ON (ipc.id = ds.ipCollectionId) " +
                 "JOIN IpAddressesCollections ipac ON (ipc.id = ipac.ipCollectionId) " +
                 "WHERE ipac.ipAddressId = '" + SqlText.Escape(m_old.Id) + "'"))
            {
                while (rs.next())
                {
                    bool found = false;
                    foreach (DomainInfo domInfo in m_domains)
                    {
                        if (String.Compare(domInfo.Name, rs[0], true) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        m_domains.Add(new DomainInfo(rs[0], rs[1]));
                }
            }
        }

        /// <summary>
        /// Returns the live list, so changes made through it alter this map until the next
        /// UpdateDomainsList.
        /// </summary>
        public ArrayList DomainsList
        {
            get { return m_domains; }
        }

        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public bool Checked
        {
            get { return m_checked; }
            set { m_checked = value; }
        }

        /// <summary>
        /// Yields New's address, a slash and its prefix length, then a space and New's interface
        /// name.
        /// </summary>
        public string MapTo
        {
            get 
            { 
                StringBuilder sb = new StringBuilder();
                sb.Append(New.FullAddress);
                sb.Append(" ");
                sb.Append(New.Name);

                return sb.ToString();
            }
        }
    }

    //***********************************************************************

    class IPAddressAscendingComparer : IComparer 
    {
        public int Compare(object x, object y)
        {
            IPAddressMap addrX = (IPAddressMap)x;
            IPAddressMap addrY = (IPAddressMap)y;

            // Addresses compare as text, not as numbers: an address ending in .10 sorts before one
            // ending in .9 because '1' precedes '9'.
            return String.Compare(addrX.Old.Address.ToString(), addrY.Old.Address.ToString(), true);
        }
    }

    class IPAddressDescendingComparer : IComparer 
    {
        public int Compare(object x, object y)
        {
            IPAddressMap addrX = (IPAddressMap)x;
            IPAddressMap addrY = (IPAddressMap)y;

            // Negating the ascending result reverses the order, while equal items still give zero.
            return -String.Compare(addrX.Old.Address.ToString(), addrY.Old.Address.ToString(), true);
        }
    }

    class MaskAscendingComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            IPAddressMap addrX = (IPAddressMap)x;
            IPAddressMap addrY = (IPAddressMap)y;

            // Masks compare by ToString, which is dotted for masks parsed from dotted text and a
            // bare length otherwise, so mixed forms sort by their text rather than by prefix
            // length.
            return String.Compare(addrX.Old.Mask.ToString(), addrY.Old.Mask.ToString(), true);
        }
    }

    class MaskDescendingComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            IPAddressMap addrX = (IPAddressMap)x;
            IPAddressMap addrY = (IPAddressMap)y;

            return -String.Compare(addrX.Old.Mask.ToString(), addrY.Old.Mask.ToString(), true);
        }
    }

    class NameAscendingComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            IPAddressMap addrX = (IPAddressMap)x;
            IPAddressMap addrY = (IPAddressMap)y;

            // Interface names compare without regard to case.
            return String.Compare(addrX.Old.Name, addrY.Old.Name, true);
        }
    }

    class NameDescendingComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            IPAddressMap addrX = (IPAddressMap)x;
            IPAddressMap addrY = (IPAddressMap)y;

            return -String.Compare(addrX.Old.Name, addrY.Old.Name, true);
        }
    }

    //***********************************************************************

    public class IPAddressMapping : IEnumerable
    {
        /// <summary>
        /// Holds IPAddressMap items in load order or the last sort order; the indexer casts each
        /// one back.
        /// </summary>
        protected ArrayList m_map = new ArrayList();

        public IPAddressMapping()
        {
        }

        public int Count { get { return m_map.Count; } }

        public IPAddressMap this[int index]
        {
            get { return (IPAddressMap)(m_map[index]); }
        }

        public void Clear() { m_map.Clear(); }

        public void Add(IPAddressMap item) { m_map.Add(item); }

        public void Remove(IPAddressMap item) { m_map.Remove(item); }

        public void RemoveAt(int index) { m_map.RemoveAt(index); }

        /// <summary>
        /// Finds the first map whose Old has an equal address, the same mask length and exactly the
        /// same name, copies the given Exists flag onto it and reports whether a match was found;
        /// later duplicates stay untouched.
        /// </summary>
        public bool SetOldIPExist(InterfaceIPAddress oldIP)
        {
            foreach (IPAddressMap mapIP in m_map)
            {
                if (mapIP.Old.Address.Equals(oldIP.Address) 
                    && mapIP.Old.Mask.Equals(oldIP.Mask)
                    && mapIP.Old.Name == oldIP.Name)
                {
                    mapIP.Old.Exists = oldIP.Exists;
                    return true;
                }
            }
            return false;
        }

        public void Create()
        {
            // Because the list is cleared first, a row that fails to parse leaves only the maps
            // added before it.
            Clear();

            // Selects the addresses in the admin client's IP pool that belong to the service node
            // whose address is recorded as local.
            using (PSAMySQLRecordSet rs = ReconfigureIP.Instance.Db.query(
                "SELECT "+
                "a.iface, "+
                "a.ip_address, "+
                "a.mask, "+
                "p.type, "+
                "a.id,  " +
                "a.ssl_certificate_id, "+
                "a.default_domain_id "+
                "FROM `IP_Addresses` AS a, `ip_pool` AS p, `clients` AS c, `ServiceNodes` AS s " +
                "WHERE " +
                "  a.serviceNodeId = s.id " +
                "  AND c.type = 'admin' " +
                "  AND p.id = c.pool_id " +
                "  AND a.id = p.ip_address_id " +
                "  AND s.ipAddress = 'local' " ))
            {
                while (rs.next()) {
                    string iface    = rs[0];
                    string ipAddr   = rs[1];
                    string mask     = rs[2];
                    // Stays -1 if the count query returns no row.
                    int shareCount  = -1;
                    // Any pool type other than exclusive marks the address as shared.
                    bool shareIp    = rs[3] != "exclusive";
                    string id       = rs[4];
                    string cid      = rs[5];
                    string did      = rs[6];

                    // Counts every IP_Addresses row with the same address text, on any service
                    // node, to give the share count.
                    PSAMySQLRecordSet rsCount = ReconfigureIP.Instance.Db.query(
                                                "SELECT COUNT(*) FROM IP_Addresses WHERE ip_address = '"
                                                    + SqlText.Escape(ipAddr) + "'");

                    if (rsCount.next())
                        shareCount = int.Parse(rsCount[0]);

                    // Exists starts false and is changed later only through SetOldIPExist.
                    // IPAddress.Parse and IPMask.Parse throw on malformed values.
                    m_map.Add(new IPAddressMap(
                        new InterfaceIPAddress( iface,
                                                IPAddress.Parse(ipAddr),
                                                IPMask.Parse(mask),
                                                shareCount,
                                                shareIp,
                                                id, cid, did, false)
                                                ));
                }
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return m_map.GetEnumerator();
        }

        public void Sort(IComparer comparer)
        {
            m_map.Sort(comparer);
        }
    }
}
