using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a custom header element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the custom header schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class CustomHeaderElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // Header name and value are stored as given; nothing here checks for duplicate names
            // or illegal header characters.
            get { return (string)GetAttributeValue("name"); } set { SetAttributeValue("name", value); }
        }

        /// <summary>
        /// Gets or sets the value attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Value
        {
            // The value may be empty text and is written unchanged.
            get { return (string)GetAttributeValue("value"); } set { SetAttributeValue("value", value); }
        }
    }
}
