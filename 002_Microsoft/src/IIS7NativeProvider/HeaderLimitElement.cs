using System;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a header limit element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the header limit schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class HeaderLimitElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the header attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Header
        {
            // header names the request header that the size limit applies to.
            get { return (string)GetAttributeValue("header"); } set { SetAttributeValue("header", value); }
        }

        /// <summary>
        /// Gets or sets the sizeLimit attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 SizeLimit
        {
            // sizeLimit unboxes to Int64; the stored value must be exactly a long or the cast
            // throws InvalidCastException.
            get { return (Int64)GetAttributeValue("sizeLimit"); } set { SetAttributeValue("sizeLimit", value); }
        }
    }
}
