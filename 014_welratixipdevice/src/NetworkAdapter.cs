using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace welratix.ip.device
{
    /// <summary>
    /// A network adapter of this machine, named as the system's adapter classes name it:
    /// NetConnectionID is the connection's name, NetConnectionStatus 2 means connected.
    /// </summary>
    public class NetworkAdapter
    {
        internal NetworkAdapter(NetworkInterface nic, int index)
        {
            this.nic = nic;
            this.index = index;
        }

        public string NetConnectionID { get { return nic.Name; } }
        public string DeviceID { get { return index.ToString(); } }
        public string PublicName { get { return nic.Description; } }
        public string AdapterType { get { return nic.NetworkInterfaceType.ToString(); } }
        public int NetConnectionStatus { get { return nic.OperationalStatus == OperationalStatus.Up ? 2 : 7; } }

        public NetworkAdapterConfiguration Configure()
        {
            return new NetworkAdapterConfiguration(nic);
        }

        private readonly NetworkInterface nic;
        private readonly int index;
    }

    /// <summary>
    /// The settings of an adapter; SettingID is the adapter's GUID in braces, derived from its
    /// name where the system gives it none.
    /// </summary>
    public class NetworkAdapterConfiguration
    {
        internal NetworkAdapterConfiguration(NetworkInterface nic)
        {
            Guid id;
            if (!Guid.TryParse(nic.Id, out id))
                using (MD5 md5 = MD5.Create())
                    id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(nic.Id)));
            SettingID = id.ToString("B").ToUpper();
        }

        public string SettingID { get; }
    }

    /// <summary>
    /// The network adapters of this machine, in the system's order.
    /// </summary>
    public class NetworkAdapters : IEnumerable
    {
        public NetworkAdapters()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                adapters.Add(new NetworkAdapter(nic, adapters.Count));
        }

        public int Count { get { return adapters.Count; } }
        public NetworkAdapter this[int index] { get { return (NetworkAdapter)adapters[index]; } }

        public IEnumerator GetEnumerator()
        {
            return adapters.GetEnumerator();
        }

        private readonly ArrayList adapters = new ArrayList();
    }
}
