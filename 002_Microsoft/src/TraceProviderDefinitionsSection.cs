/*
 * Exposes the default collection of a trace provider definitions section as typed provider
 * definitions, fetched on first read.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class TraceProviderDefinitionsSection : ConfigurationSection
{
    private TraceProviderDefinitionsCollection m_providers;

    public TraceProviderDefinitionsCollection Providers
    {
        get
        {
            if (null == m_providers)
            {
                // The type argument picks the wrapper class; the result is kept for later reads.
                this.m_providers = (TraceProviderDefinitionsCollection)this.GetCollection(typeof(TraceProviderDefinitionsCollection));
            }
            return this.m_providers;
        }
    }

    public TraceProviderDefinitionsSection()
    {
    }
}
