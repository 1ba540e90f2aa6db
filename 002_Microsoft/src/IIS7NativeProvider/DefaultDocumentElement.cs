using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a Default document element as defined in the configuration schema.
    /// It provides a simple property to get the form of the default document.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class DefaultDocumentElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the default document filename from the data that was fetched
        /// from the underlying configuration system.
        /// </summary>
        public string file
        {
            // The file name lives in the "value" attribute, not "file"; changing this key would
            // read and write a different attribute.
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }
    }
}
