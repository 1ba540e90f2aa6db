using System.Runtime.InteropServices;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;


namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a rewrite rule match element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the match schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class RewriteRuleMatchElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the url attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Url
        {
            // url holds the pattern text as given; it is not compiled or validated here.
            get { return (string)GetAttributeValue("url"); } set { SetAttributeValue("url", value); }
        }

        /// <summary>
        /// Gets or sets the ignoreCase attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool IgnoreCase
        {
            // ignoreCase and negate are stored independently of each other and of the pattern.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (bool)GetAttributeValue("ignoreCase"); }
            // The U1 attributes only affect one-byte bool marshaling across interop; managed
            // callers see a plain bool.
            [param: MarshalAs(UnmanagedType.U1)]
            set { SetAttributeValue("ignoreCase", value); }
        }

        /// <summary>
        /// Gets or sets the negate attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool Negate
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (bool)GetAttributeValue("negate"); }
            [param: MarshalAs(UnmanagedType.U1)]
            set { SetAttributeValue("negate", value); }
        }
    }

}
