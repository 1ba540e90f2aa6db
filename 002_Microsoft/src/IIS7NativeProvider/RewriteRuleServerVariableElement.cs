using System.Runtime.InteropServices;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a rewrite rule server variable element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the server variable schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class RewriteRuleServerVariableElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // name and value are stored as given; the value text is not expanded here.
            get { return (string)GetAttributeValue("name"); } set { SetAttributeValue("name", value); }
        }

        /// <summary>
        /// Gets or sets the value attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Value
        {
            get { return (string)GetAttributeValue("value"); } set { SetAttributeValue("value", value); }
        }

        /// <summary>
        /// Gets or sets the replace attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool Replace
        {
            // replace is a separate flag from value; the U1 attributes only affect one-byte bool
            // marshaling across interop.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (bool)GetAttributeValue("replace"); }
            [param: MarshalAs(UnmanagedType.U1)]
            set { SetAttributeValue("replace", value); }
        }
    }
}
