/*
 * Exposes the default collection of a rewrite rules section as a typed rule collection, fetched on
 * first read and then reused.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class RewriteRuleSection : ConfigurationSection
{
    private RewriteRuleCollection m_rules;

    public RewriteRuleCollection Rules
    {
        get
        {
            if (null == m_rules)
            {
                this.m_rules = (RewriteRuleCollection)this.GetCollection(typeof(RewriteRuleCollection));
            }
            return this.m_rules;
        }
    }

    public RewriteRuleSection()
    {
    }
}
