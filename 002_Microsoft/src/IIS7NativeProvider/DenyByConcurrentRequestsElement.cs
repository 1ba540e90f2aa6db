using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
#pragma warning disable 649
    /// <summary>
    /// This class implements a deny by concurrent requests element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of its schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class DenyByConcurrentRequestsElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the enabled attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool Enabled
        {
            // enabled and the limit are separate attributes; setting the limit does not turn the
            // check on.
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["enabled"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["enabled"] = value; }
        }

        /// <summary>
        /// Gets or sets the maxConcurrentRequests attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 MaxConcurrentRequests
        {
            // The limit unboxes to Int64, so the stored value must be exactly a long or the cast
            // throws.
            get { return (Int64)this["maxConcurrentRequests"]; }
            set { this["maxConcurrentRequests"] = value; }
        }
    }
}
