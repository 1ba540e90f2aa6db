using System;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a request limits element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the request limits schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class RequestLimitsElement : ConfigurationElement
    {
        /// <summary>
        /// Cached headerLimits collection, fetched on first access.
        /// </summary>
        HeaderLimitsCollection m_headerLimits = null;

#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the maxAllowedContentLength attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 MaxAllowedContentLength
        {
            // The content length unboxes to Int64 through the indexer.
            get { return (Int64)this["maxAllowedContentLength"]; }
            set { this["maxAllowedContentLength"] = value; }
        }

        /// <summary>
        /// Gets the header limits collection
        /// from the underlying configuration system.
        /// </summary>
        public HeaderLimitsCollection HeaderLimits
        {
            get
            {
                if (m_headerLimits == null)
                {
                    // Fetched once and reused, so all callers on this element share one collection
                    // object and its pending edits.
                    m_headerLimits = (HeaderLimitsCollection)GetCollection("headerLimits", typeof(HeaderLimitsCollection));
                }
                return m_headerLimits;
            }
        }
    }
}
