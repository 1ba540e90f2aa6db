using System;
using Microsoft.Web.Administration;

/// <summary>
/// Abstract representation of the trace areas of a rule in the section&lt;traceFailedRequests&gt;
/// </summary>
[CLSCompliant(false)]
internal sealed class TraceFailedRequestsRuleTraceAreasCollection
    : ConfigurationElementCollectionBase<TraceFailedRequestsRuleTraceAreaElement>
{
    /// <summary>
    /// Indexer to return the element that matches the supplied provider
    /// </summary>
    public new TraceFailedRequestsRuleTraceAreaElement this[string provider]
    {
        get
        {
            // The first area whose provider matches wins, ignoring case and using current-culture
            // rules.
            foreach (TraceFailedRequestsRuleTraceAreaElement traceAreaElement in this)
            {
                if (String.Compare(traceAreaElement.Provider, provider, true) == 0)
                {
                    return traceAreaElement;
                }
            }
            // No match yields null, so callers must check before use.
            return null;
        }
    }

    /// <summary>
    /// Creates a new element initialize the provider attribute
    /// </summary>
    public TraceFailedRequestsRuleTraceAreaElement Add(string provider)
    {
        // The provider is set before base.Add, so the element is already carrying it when it is
        // added.
        TraceFailedRequestsRuleTraceAreaElement traceFailedRequestsRuleAreaElement = CreateElement();
        traceFailedRequestsRuleAreaElement.Provider = provider;
        return base.Add(traceFailedRequestsRuleAreaElement);
    }


    /// <summary>
    /// Creates a new element
    /// </summary>
    protected override sealed TraceFailedRequestsRuleTraceAreaElement CreateNewElement(string elementTagName)
    {
        // Every child maps to one element type, so the tag name is ignored.
        return new TraceFailedRequestsRuleTraceAreaElement();
    }
}
