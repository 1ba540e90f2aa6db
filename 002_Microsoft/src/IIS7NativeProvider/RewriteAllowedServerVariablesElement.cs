using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements an allowed server variable element of the rewrite configuration schema.
    /// It provides a simple property to get the attribute of its schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class RewriteAllowedServerVariablesElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // Each entry holds one server variable name; this wrapper checks for neither
            // duplicates nor case.
            get { return (string)GetAttributeValue("name"); } set { SetAttributeValue("name", value); }
        }
    }
}
