using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
#pragma warning disable 649
    /// <summary>
    /// This class implements a client cache element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the client cache schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class ClientCacheElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the cacheControlMode attribute
        /// from the underlying configuration system.
        /// </summary>
        public CacheControlMode cacheControlMode
        {
            // The boxed value is unboxed to the enum by its underlying number, so an undefined
            // number still casts without error.
            get { return (CacheControlMode)GetAttributeValue("cacheControlMode"); } set { SetAttributeValue("cacheControlMode", value); }
        }

        /// <summary>
        /// Gets or sets the cacheControlMaxAge attribute
        /// from the underlying configuration system.
        /// </summary>
        public TimeSpan cacheControlMaxAge
        {
            // Unboxing requires the stored value to be exactly a TimeSpan; any other boxed type
            // throws InvalidCastException.
            get { return (TimeSpan)GetAttributeValue("cacheControlMaxAge"); } set { SetAttributeValue("cacheControlMaxAge", value); }
        }

        /// <summary>
        /// Gets or sets the cacheControlCustom attribute
        /// from the underlying configuration system.
        /// </summary>
        public string cacheControlCustom
        {
            get { return (string)GetAttributeValue("cacheControlCustom"); }
            set { SetAttributeValue("cacheControlCustom", value); }
        }

        /// <summary>
        /// Gets or sets the httpExpires attribute
        /// from the underlying configuration system.
        /// </summary>
        public string httpExpires
        {
            // httpExpires is kept as raw text; no date parsing or validation happens in this
            // wrapper.
            get { return (string)GetAttributeValue("httpExpires"); } set { SetAttributeValue("httpExpires", value); }
        }

        /// <summary>
        /// Gets or sets the setEtag attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool setEtag
        {
            // One-byte bool marshaling applies only across interop; managed code reads and writes
            // a normal bool.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (bool)GetAttributeValue("setEtag"); }
            [param: MarshalAs(UnmanagedType.U1)]
            set { SetAttributeValue("setEtag", value); }
        }
    }
}
