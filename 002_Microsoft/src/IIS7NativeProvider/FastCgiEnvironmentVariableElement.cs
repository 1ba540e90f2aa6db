using System.Reflection;
using IIS7NativeProvider;
    using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a FastCGI environment variable element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the environment variable schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class FastCgiEnvironmentVariableElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // Name and value go through GetAttributeValue and SetAttributeValue and are returned
            // as stored.
            get { return (string)GetAttributeValue("name"); } set { SetAttributeValue("name", value); }
        }

        /// <summary>
        /// Gets or sets the value attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Value
        {
            // The value text is written verbatim; this wrapper expands no variable references.
            get { return (string)GetAttributeValue("value"); } set { SetAttributeValue("value", value); }
        }
    }
}
