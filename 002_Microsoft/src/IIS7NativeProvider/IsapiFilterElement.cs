using System.Reflection;
using Microsoft.Web.Administration;
using System.Runtime.InteropServices;

namespace IIS7NativeProvider {
    /// <summary>
    /// This class implements an Isapi filter element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the Isapi filter schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class IsapiFilterElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute of the IsapiFilterElement
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // Name and path are read through the indexer and returned exactly as stored, with no
            // trimming or case change.
            get { return (string)this["name"]; } set { this["name"] = value; }
        }

        /// <summary>
        /// Gets or sets the path attribute of the IsapiFilterElement
        /// from the underlying configuration system.
        /// </summary>
        public string Path
        {
            get { return (string)this["path"]; } set { this["path"] = value; }
        }

        /// <summary>
        /// Gets or sets Enabled attribute value
        /// from the underlying configuration system.
        /// </summary>
        public bool Enabled
        {
            // The U1 attributes only set one-byte bool marshaling across an interop boundary;
            // managed callers see a plain bool.
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["enabled"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["enabled"] = value; }
        }

        /// <summary>
        /// Gets or sets the enableCache attribute of the IsapiFilterElement
        /// from the underlying configuration system.
        /// </summary>
        public bool EnableCache
        {
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["enableCache"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["enableCache"] = value; }
        }

        /// <summary>
        /// Gets or sets the preCondition attribute of the IsapiFilterElement
        /// from the underlying configuration system.
        /// </summary>
        public string PreCondition
        {
            // preCondition is passed through as raw text; HandlerElement.isEqualTo is the code
            // that inspects such strings, by substring.
            get { return (string)this["preCondition"]; }
            set { this["preCondition"] = value; }
        }
    }
}
