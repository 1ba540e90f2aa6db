using System.Runtime.InteropServices;

namespace welratix.ip.device
{
    /// <summary>
    /// Creates the firewall's COM objects: the policy (its rules and profiles) and new rules.
    /// </summary>
    [ComVisible(false)]
    public class NetFwTypeFactory : INetFwTypeFactory
    {
        public static readonly INetFwTypeFactory Instance = new NetFwTypeFactory();

        public NetFwTypeLib.INetFwPolicy2 getFwPolicy2()
        {
            return new NetFwTypeLib.NetFwPolicy2();
        }

        public NetFwTypeLib.INetFwRule getFwRule()
        {
            return new NetFwTypeLib.NetFwRule();
        }
    }
}
