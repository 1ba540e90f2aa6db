using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;
namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a deny by request rate element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of its schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class DenyByRequestRateElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the enabled attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool Enabled
        {
            // enabled, maxRequests and the interval are independent attributes; changing a limit
            // leaves enabled as it was.
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["enabled"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["enabled"] = value; }
        }

        /// <summary>
        /// Gets or sets the maxRequests attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 MaxRequests
        {
            get { return (Int64)this["maxRequests"]; } set { this["maxRequests"] = value; }
        }

        /// <summary>
        /// Gets or sets the requestIntervalInMilliseconds attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 RequestIntervalInMilliseconds
        {
            // The interval is given in milliseconds as a long; the stored value must be exactly an
            // Int64 or the unboxing cast throws.
            get { return (Int64)this["requestIntervalInMilliseconds"]; }
            set { this["requestIntervalInMilliseconds"] = value; }
        }
    }
}
