using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements an Http error element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the Http error schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class HttpErrorElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the statusCode attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 statusCode
        {
            // Unboxing to Int64 requires the stored value to be exactly a long; any other numeric
            // type throws InvalidCastException.
            get { return (Int64)GetAttributeValue("statusCode"); } set { SetAttributeValue("statusCode", value); }
        }

        /// <summary>
        /// Gets or sets the subStatusCode attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int32 subStatusCode
        {
            get { return (Int32)GetAttributeValue("subStatusCode"); } set { SetAttributeValue("subStatusCode", value); }
        }

        /// <summary>
        /// Gets or sets the path attribute
        /// from the underlying configuration system.
        /// </summary>
        public string path
        {
            get { return (string)GetAttributeValue("path"); } set { SetAttributeValue("path", value); }
        }

        /// <summary>
        /// Gets or sets the prefixLanguageFilePath attribute
        /// from the underlying configuration system.
        /// </summary>
        public string prefixLanguageFilePath
        {
            get { return (string)GetAttributeValue("prefixLanguageFilePath"); }
            set { SetAttributeValue("prefixLanguageFilePath", value); }
        }

        /// <summary>
        /// Gets or sets the responseMode attribute
        /// from the underlying configuration system.
        /// </summary>
        public HttpErrorResponseMode responseMode
        {
            // The response mode is unboxed by its underlying number, so numbers outside the enum
            // still cast.
            get { return (HttpErrorResponseMode)GetAttributeValue("responseMode"); }
            set { SetAttributeValue("responseMode", value); }
        }

        /// <summary>
        /// Gets or sets the lockItem metadata
        /// from the underlying configuration system.
        /// </summary>
        public bool locked
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // lockItem is element metadata, not an attribute, so it goes through GetMetadata
                // rather than the attribute accessors.
                Object lo = GetMetadata("lockItem");
                // Missing metadata counts as unlocked instead of failing on the bool cast.
                return (lo == null) ? false : (bool)lo;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set { SetMetadata("lockItem", value); }
        }
    }
}
