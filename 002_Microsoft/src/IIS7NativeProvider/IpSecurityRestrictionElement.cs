using System.Runtime.InteropServices;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements an IP security restriction element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the IP security schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class IpSecurityRestrictionElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the ipAddress attribute
        /// from the underlying configuration system.
        /// </summary>
        public string IpAddress
        {
            // Address and mask are kept as strings; this wrapper does no parsing or format check
            // of either.
            get { return (string)this["ipAddress"]; } set { this["ipAddress"] = value; }
        }

        /// <summary>
        /// Gets or sets the subnetMask attribute
        /// from the underlying configuration system.
        /// </summary>
        public string SubnetMask
        {
            get { return (string)this["subnetMask"]; } set { this["subnetMask"] = value; }
        }

        /// <summary>
        /// Gets or sets the domainName attribute
        /// from the underlying configuration system.
        /// </summary>
        public string DomainName
        {
            // domainName is a separate attribute from ipAddress, and this class does not check
            // which of them is set.
            get { return (string)this["domainName"]; } set { this["domainName"] = value; }
        }

        /// <summary>
        /// Gets or sets the allowed attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool Allowed
        {
            // The U1 attributes set one-byte bool marshaling, which only matters across interop.
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["allowed"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["allowed"] = value; }
        }
    }
}
