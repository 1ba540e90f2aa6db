using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider {
#pragma warning disable 649
    /// <summary>
    /// This class implements a Isapi CGI Restriction element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the IsapiCgiRestriction schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class IsapiCgiRestrictionElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the path attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Path
        {
            // The path is returned exactly as stored, with no normalisation or case change.
            get { return (string)this["path"]; } set { this["path"] = value; }
        }

        /// <summary>
        /// Gets or sets the allowed attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool Allowed
        {
            // allowed is the only flag on this element; the U1 attributes set one-byte bool
            // marshaling, which matters only across interop.
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["allowed"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["allowed"] = value; }
        }

        /// <summary>
        /// Gets or sets the groupId attribute
        /// from the underlying configuration system.
        /// </summary>
        public string GroupId
        {
            // groupId and description are plain strings written and read without validation.
            get { return (string)this["groupId"]; } set { this["groupId"] = value; }
        }

        /// <summary>
        /// Gets or sets the description attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Description
        {
            get { return (string)this["description"]; }
            set { this["description"] = value; }
        }
    }
}
