using System.Runtime.InteropServices;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a rewrite rule condition element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the condition schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class RewriteRuleConditionElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the input attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Input
        {
            // input and pattern are stored as given; this wrapper does no expansion, compiling or
            // validation of either.
            get { return (string)GetAttributeValue("input"); } set { SetAttributeValue("input", value); }
        }

        /// <summary>
        /// Gets or sets the matchType attribute
        /// from the underlying configuration system.
        /// </summary>
        public RewriteRuleConditionMatchType MatchType
        {
            // matchType is unboxed by its underlying number, so an undefined number still casts
            // without error.
            get { return (RewriteRuleConditionMatchType)GetAttributeValue("matchType"); }
            set { SetAttributeValue("matchType", value); }
        }

        /// <summary>
        /// Gets or sets the pattern attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Pattern
        {
            get { return (string)GetAttributeValue("pattern"); } set { SetAttributeValue("pattern", value); }
        }

        /// <summary>
        /// Gets or sets the ignoreCase attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool IgnoreCase
        {
            // ignoreCase and negate are separate flags; the U1 attributes only affect one-byte
            // bool marshaling across interop.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (bool)GetAttributeValue("ignoreCase"); }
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
