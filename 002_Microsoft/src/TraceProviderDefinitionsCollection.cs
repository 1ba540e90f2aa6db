using System;
using Microsoft.Web.Administration;

/// <summary>
/// Abstract representation of the collection of trace provider definitions
/// </summary>
[CLSCompliant(false)]
internal sealed class TraceProviderDefinitionsCollection
    : ConfigurationElementCollectionBase<TraceProviderDefinitionElement>
{
    /// <summary>
    /// Indexer to return the element that matches the supplied name
    /// </summary>
    public new TraceProviderDefinitionElement this[string name]
    {
        get
        {
            // Linear scan. The first definition whose name matches wins, ignoring case and using
            // current-culture rules.
            foreach (TraceProviderDefinitionElement providerDefinition in this)
            {
                if (String.Compare(providerDefinition.Name, name, true) == 0)
                {
                    return providerDefinition;
                }
            }
            // A missing name yields null rather than an exception, so callers must check.
            return null;
        }
    }
}
