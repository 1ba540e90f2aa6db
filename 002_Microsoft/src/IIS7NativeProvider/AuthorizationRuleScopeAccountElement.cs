using System.Reflection;
using System.Runtime.InteropServices;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
#pragma warning disable 649
    /// <summary>
    /// This class implements an authorization rule scope account element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the account schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class AuthorizationRuleScopeAccountElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // name may hold a user or a role, and IsRole tells which; the name is not checked
            // against any account.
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
    }
}
