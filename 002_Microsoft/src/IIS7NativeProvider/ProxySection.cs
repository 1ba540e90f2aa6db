/*
 * Gives a typed view of a proxy configuration section, where each property maps to one attribute
 * by name through the base class accessors. Nothing is cached, so every read goes back to the
 * section.
 */
using System;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    sealed class ProxySection : ConfigurationSection
    {
        public bool Enabled
        {
            get { return (bool)base.GetAttributeValue("enabled"); }
            set { base.SetAttributeValue("enabled", value); }
        }

        public bool PreserveHostHeader
        {
            get { return (bool)base.GetAttributeValue("preserveHostHeader"); }
            set { base.SetAttributeValue("preserveHostHeader", value); }
        }

        public bool ReverseRewriteHostInResponseHeaders
        {
            get { return (bool)base.GetAttributeValue("reverseRewriteHostInResponseHeaders"); }
            set { base.SetAttributeValue("reverseRewriteHostInResponseHeaders", value); }
        }

		/// <summary>
		/// The getter unboxes the value as Int64, so the stored value must be a 64-bit integer,
		/// since a boxed Int32 would throw InvalidCastException here.
		/// </summary>
		public Int64 MinResponseBuffer
		{
			get { return (Int64)base.GetAttributeValue("minResponseBuffer"); }
			set { base.SetAttributeValue("minResponseBuffer", value); }
		}

		public TimeSpan Timeout
		{
			get { return (TimeSpan)base.GetAttributeValue("timeout"); }
			set { base.SetAttributeValue("timeout", value); }
		}
	}
}
