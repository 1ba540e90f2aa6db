/*
 * Exposes the two collections of an outbound rewrite section: preConditions, looked up by element
 * name, and the outbound rules, taken from the section's default collection. Each is fetched on
 * first read and cached in its own field.
 */
using Microsoft.Web.Administration;
using System;

[System.Reflection.DefaultMember("Item")]
internal sealed class RewriteOutboundRuleSection : ConfigurationSection
{
    private RewriteOutboundRulePreConditionCollection m_preConditions;
    /// <summary>
    /// Independent of m_preConditions; reading one property does not load the other.
    /// </summary>
    private RewriteOutboundRuleCollection m_rules;

    public RewriteOutboundRulePreConditionCollection PreConditions
    {
        get
        {
            if (null == m_preConditions)
            {
                this.m_preConditions = (RewriteOutboundRulePreConditionCollection)this.GetCollection("preConditions", typeof(RewriteOutboundRulePreConditionCollection));
            }
            return this.m_preConditions;
        }
    }

    public RewriteOutboundRuleCollection Rules
    {
        get
        {
            if (null == this.m_rules)
            {
                this.m_rules = (RewriteOutboundRuleCollection)this.GetCollection(typeof(RewriteOutboundRuleCollection));
            }
            return this.m_rules;
        }
    }

    public RewriteOutboundRuleSection()
    {
    }
}
