/*
 * Asks an external interface tool for the interfaces that get their addresses by DHCP, reads its
 * XML reply once at construction into separate IPv4 and IPv6 name lists, and answers for each
 * address whether its interface name is in the list for its own family.
 */
using System.Collections.Generic;
using System.Xml;

namespace reconfigurator
{
    public class DhcpInterfaces
    {
        private List<string> ipv4Interfaces = new List<string>();
        private List<string> ipv6Interfaces = new List<string>();

        public DhcpInterfaces() {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(string.Join("", Utility.execUtil("ifmng.exe", "--get-dhcp-interfaces", false)));
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("./ipv4/interface"))
                ipv4Interfaces.Add(node.Attributes["name"].Value);
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("./ipv6/interface"))
                ipv6Interfaces.Add(node.Attributes["name"].Value);
        }

        public bool Enabled(InterfaceIPAddress address) {
            return address.IsIPv6 ? ipv6Interfaces.Contains(address.Name) : ipv4Interfaces.Contains(address.Name);
        }
    }
}
