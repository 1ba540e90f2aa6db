/*
 * Maps the dynamic-compression CPU thresholds and buffer limit of an HTTP compression section to
 * long properties, and exposes its dynamicTypes collection, which is looked up by name on first
 * access and cached in a field.
 */
using Microsoft.Web.Administration;
using System;

[System.Reflection.DefaultMember("Item")]
internal sealed class HttpCompressionSection : ConfigurationSection
{
    private HttpCompressionDynamicTypesCollection m_dynamicTypes;

    public long DynamicCompressionDisableCpuUsage
    {
        get
        {
            // Unboxing to long only succeeds when the stored object is a boxed long; a boxed int
            // would throw InvalidCastException.
            return (long)this.GetAttributeValue("dynamicCompressionDisableCpuUsage");
        }
        set
        {
            this.SetAttributeValue("dynamicCompressionDisableCpuUsage", value);
        }
    }

    public long DynamicCompressionEnableCpuUsage
    {
        get
        {
            return (long)this.GetAttributeValue("dynamicCompressionEnableCpuUsage");
        }
        set
        {
            this.SetAttributeValue("dynamicCompressionEnableCpuUsage", value);
        }
    }

    public long DynamicCompressionBufferLimit
    {
        get
        {
            return (long)this.GetAttributeValue("dynamicCompressionBufferLimit");
        }
        set
        {
            this.SetAttributeValue("dynamicCompressionBufferLimit", value);
        }
    }

    public HttpCompressionDynamicTypesCollection DynamicTypes
    {
        get
        {
            // Later reads skip the lookup and return the cached collection, so changes made
            // through it are shared.
            if (null == m_dynamicTypes)
            {
                this.m_dynamicTypes = (HttpCompressionDynamicTypesCollection)this.GetCollection("dynamicTypes", typeof(HttpCompressionDynamicTypesCollection));
            }
            return this.m_dynamicTypes;
        }
    }

    public HttpCompressionSection()
    {
    }
}
