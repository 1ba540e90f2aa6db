/*
 * Exposes the default collection of a failed-request tracing section as a typed rules collection.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class TraceFailedRequestsSection : ConfigurationSection
{
    private TraceFailedRequestsRulesCollection m_rules;

    public TraceFailedRequestsRulesCollection Rules
    {
        get
        {
            // Cached so every later read returns the same collection object.
            if (null == m_rules)
            {
                this.m_rules = (TraceFailedRequestsRulesCollection)this.GetCollection(typeof(TraceFailedRequestsRulesCollection));
            }
            return this.m_rules;
        }
    }

    public TraceFailedRequestsSection()
    {
    }
}
