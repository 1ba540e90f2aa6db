using System;
using System.Net;

namespace ixvarel
{
    /// <summary>
    /// Common part of all connections information 
    /// </summary>
    public static class ConnectionParameters
    {
        /// <summary>
        /// Checks whether server is localhost
        /// </summary>
        /// <param name="hostname"></param>
        /// <returns></returns>
        public static bool IsLocalhost( string hostname )
        {
            // Delegates unchanged to the address check, so both names always give the same answer.
            return IsLocalAddress( hostname );
        }

        /// <summary>
        /// Checks whether hostname is local address
        /// </summary>
        /// <param name="hostname"></param>
        /// <returns>true if hostname is local address, false otherwise</returns>
        public static bool IsLocalAddress( string hostname )
        {
            // A null or empty name is never local, and no DNS lookup is made for it.
            if ( string.IsNullOrEmpty( hostname ) )
            {
                return false;
            }
            // Matches "localhost" in any letter case without touching DNS, so it is local even if
            // the resolver is unavailable.
            if ( string.Compare( hostname, "localhost", true ) == 0 )
            {
                return true;
            }
            try
            {
                // Any resolution failure, such as an unknown host, is logged at debug level and
                // reported as not local rather than thrown.
                IPHostEntry serverEntry = Dns.GetHostEntry( hostname );
                return IsLocalAddress(serverEntry);
            }
            catch (Exception ex)
            {
                Logger.Logger.Debug("ConnectionParameters::IsLocalAddress", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks whether hostname is local address
        /// </summary>
        /// <param name="entry">Ip address entry</param>
        /// <returns>true if hostname is local address, false otherwise</returns>
        public static bool IsLocalAddress(IPHostEntry entry)
        {
            if (null == entry || null == entry.AddressList)
            {
                return false;
            }
            // A name resolving only to the IPv4 or IPv6 loopback counts as local without resolving
            // this machine's own name.
            if (1 == entry.AddressList.Length)
            {
                if (
                    (entry.AddressList[0].Equals(IPAddress.Loopback)) ||
                    (entry.AddressList[0].Equals(IPAddress.IPv6Loopback))
                   )
                {
                    return true;
                }
            }
            // Otherwise the entry is local if any of its addresses matches any address of this
            // machine's own name. This compares every pair, so 3 entry addresses against 4 local
            // addresses makes up to 12 comparisons. A failure here is not caught in this overload.
            IPHostEntry localEntry = Dns.GetHostEntry(Environment.MachineName);
            if (null != localEntry && null != localEntry.AddressList)
            {
                foreach (IPAddress entryAddress in entry.AddressList)
                {
                    foreach (IPAddress localAddress in localEntry.AddressList)
                    {
                        if (entryAddress.Equals(localAddress))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        
    }
}
