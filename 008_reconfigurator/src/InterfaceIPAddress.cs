/*
 * Mutable record of one IP address on a named interface, together with its mask, sharing data,
 * database ids and whether it exists; IPAddressMap compares and checks these values. The default
 * constructor gives an empty name, IPAddress.None, a zero-length mask, share count -1 and Exists
 * false.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using psaobsolete;
using psacommon;

namespace reconfigurator
{
    public class InterfaceIPAddress
    {
        protected string m_name = "";
        protected IPAddress m_addr = IPAddress.None;
        protected IPMask m_mask = IPMask.None;
        protected int m_shareCount = -1;
        protected bool m_shareIp = false;
        protected string m_id = "";
        protected string m_certificateId = "";
        protected string m_defaultDomainId = "";
        protected bool m_exists = false;


        public InterfaceIPAddress() 
        {
        }

        /// <summary>
        /// Leaves share count at -1, sharing off and all ids empty.
        /// </summary>
        public InterfaceIPAddress(string name, IPAddress addr, IPMask mask, bool exists) 
            : this(name, addr, mask, -1, false, "", "", "", exists)
        {
        }

        public InterfaceIPAddress(string name, IPAddress addr, IPMask mask,
                                  int shareCount, bool shareIp,
                                  string id, string certificateId, string defaultDomainId,
                                  bool exists)
        {
            m_name = name;
            m_addr = addr;
            m_mask = mask;
            m_shareCount = shareCount;
            m_shareIp = shareIp;
            m_id = id;
            m_certificateId = certificateId;
            m_defaultDomainId = defaultDomainId;
            m_exists = exists;
        }

        /// <summary>
        /// Decided by the address's family alone; the mask plays no part.
        /// </summary>
        public bool IsIPv6 { get { return m_addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6; } }

        public string Name 
        {
            get { return m_name;  }
            set { m_name = value; }
        }

        public IPAddress Address
        {
            get { return m_addr; }
            set { m_addr = value; }
        }

        public IPMask Mask
        {
            get { return m_mask; }
            set { m_mask = value; }
        }

        public string MaskString
        {
            get 
            {
                return IsIPv6 ? Mask.Length.ToString() : Mask.IP.ToString();
            }
        }

        public int ShareCount
        {
            get {return m_shareCount; }
            set { m_shareCount = value; }
        }

        public bool ShareIp
        {
            get { return m_shareIp; }
            set { m_shareIp = value; }
        }

        /// <summary>
        /// Id, CertificateId and DefaultDomainId have no setters and are fixed by the constructor.
        /// </summary>
        public string Id
        {
            get { return m_id; }
        }

        public string CertificateId
        {
            get { return m_certificateId; }
        }

        public string DefaultDomainId
        {
            get { return m_defaultDomainId; }
        }

        public bool Exists
        {
            get { return m_exists; }
            set { m_exists = value; }
        }

        public string FullAddress
        {
            get { return Address.ToString() + "/" + Mask.Length.ToString(); }
        }
    }
}
