/*
 * Holds one port opening's values, set once by the constructors and never changed after. Equals
 * compares them all except ReadOnly. GetHashCode uses only a part of them, so equal mappings
 * always share a hash. Accept sends the mapping to the visitor's PortMapping overload.
 */
namespace welratix.ip.device
{
    /// <summary>
    /// A port opening: a firewall rule for incoming traffic to a port. Two mappings are equal when
    /// all their values are, so a mapping read again from the firewall finds the one kept from an
    /// earlier read (as a Hashtable key, in an ArrayList or an ICFMode).
    /// </summary>
    public class PortMapping : ICFRule
    {
        /// <summary>
        /// ICFConfig uses this overload; it forwards every value unchanged and fixes the IP version
        /// to IPVersion.V4.
        /// </summary>
        public PortMapping(string externalPort, string internalPort, string name, string description,
            string targetName, string targetIPAddress, string remoteIPAddress, NatProtocol protocol,
            ICFRuleAction action, int profiles, bool enable)
            : this(externalPort, internalPort, name, description, targetName, targetIPAddress, remoteIPAddress,
                protocol, IPVersion.V4, action, profiles, enable)
        {
        }

        public PortMapping(string externalPort, string internalPort, string name, string description,
            string targetName, string targetIPAddress, string remoteIPAddress, NatProtocol protocol,
            IPVersion ipVersion, ICFRuleAction action, int profiles, bool enable)
        {
            ExternalPort = externalPort;
            InternalPort = internalPort;
            Name = name;
            Description = description;
            TargetName = targetName;
            TargetIPAddress = targetIPAddress;
            RemoteIPAddress = remoteIPAddress;
            Protocol = protocol;
            IPVersion = ipVersion;
            Action = action;
            Profiles = profiles;
            Enable = enable;
        }

        public string ExternalPort { get; }
        public string InternalPort { get; }
        public string Name { get; }
        public string Description { get; }
        public string TargetName { get; }
        public string TargetIPAddress { get; }
        public string RemoteIPAddress { get; }
        public NatProtocol Protocol { get; }
        public IPVersion IPVersion { get; }
        public ICFRuleAction Action { get; }
        public int Profiles { get; }
        public bool Enable { get; }
        public bool ReadOnly { get; }

        public override void Accept(ICFRuleVisitor visitor)
        {
            visitor.visit(this);
        }

        /// <summary>
        /// Null or any object that is not a PortMapping gives false. Strings are compared
        /// ordinally, so names that differ only in case are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            PortMapping other = obj as PortMapping;
            return other != null && ExternalPort == other.ExternalPort && InternalPort == other.InternalPort
                && Name == other.Name && Description == other.Description && TargetName == other.TargetName
                && TargetIPAddress == other.TargetIPAddress && RemoteIPAddress == other.RemoteIPAddress
                && Protocol == other.Protocol && IPVersion == other.IPVersion && Action == other.Action
                && Profiles == other.Profiles && Enable == other.Enable;
        }

        public override int GetHashCode()
        {
            // A null Name or InternalPort counts as "". Name, InternalPort and Protocol are all
            // compared in Equals, so equal mappings get the same hash. Two mappings that differ
            // only in, for example, Enable or RemoteIPAddress get the same hash too, and Equals
            // tells them apart.
            return (Name ?? "").GetHashCode() ^ (InternalPort ?? "").GetHashCode() ^ (int)Protocol;
        }
    }
}
