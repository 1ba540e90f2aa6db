using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
#pragma warning disable 649
    /// <summary>
    /// This class implements a management delegation permission element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the permission schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class ManagementDelegationUserElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // name may hold a user or a role; IsRole tells which.
            get { return (string)this["name"]; } set { this["name"] = value; }
        }

        /// <summary>
        /// Gets or sets the isRole attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool IsRole
        {
            // The U1 attributes set one-byte bool marshaling, which only matters across interop.
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["isRole"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["isRole"] = value; }
        }

        /// <summary>
        /// Gets or sets the accessType attribute
        /// from the underlying configuration system.
        /// </summary>
        public PermissionAccessType AccessType
        {
            // accessType is unboxed by its underlying number, so an undefined number still casts
            // without error.
            get { return (PermissionAccessType)this["accessType"]; }
            set { this["accessType"] = value; }
        }
    }
}
