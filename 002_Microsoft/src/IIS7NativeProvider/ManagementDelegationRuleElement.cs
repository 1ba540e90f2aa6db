using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
#pragma warning disable 649
    /// <summary>
    /// This class implements a management delegation rule element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the delegation rule schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class ManagementDelegationRuleElement : ConfigurationElement
    {
        /// <summary>
        /// Cached permissions collection, null until first read.
        /// </summary>
        ManagementDelegationUserCollection m_users = null;

#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the enabled attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool Enabled
        {
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["enabled"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["enabled"] = value; }
        }

        /// <summary>
        /// Gets or sets the providers attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Providers
        {
            // providers and actions are each stored as a single string; this wrapper does not
            // split or validate them.
            get { return (string)this["providers"]; } set { this["providers"] = value; }
        }

        /// <summary>
        /// Gets or sets the actions attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Actions
        {
            get { return (string)this["actions"]; } set { this["actions"] = value; }
        }

        /// <summary>
        /// Gets or sets the path attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Path
        {
            get { return (string)this["path"]; } set { this["path"] = value; }
        }

        /// <summary>
        /// Gets or sets the pathType attribute
        /// from the underlying configuration system.
        /// </summary>
        public DelegationRulePathType PathType
        {
            // pathType is unboxed by its underlying number, so undefined numbers still cast.
            get { return (DelegationRulePathType)this["pathType"]; }
            set { this["pathType"] = value; }
        }

        /// <summary>
        /// Gets the permissions collection
        /// from the underlying configuration system.
        /// </summary>
        public ManagementDelegationUserCollection Users
        {
            get
            {
                if (m_users == null)
                {
                    // Users come from the "permissions" child collection; the property name
                    // differs from the schema name. It is fetched once and reused, so all callers
                    // share one collection object and its pending edits.
                    m_users = (ManagementDelegationUserCollection)GetCollection("permissions", typeof(ManagementDelegationUserCollection));
                }
                return m_users;
            }
        }
    }
}
