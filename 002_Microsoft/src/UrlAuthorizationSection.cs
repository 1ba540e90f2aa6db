/*
 * Exposes the default collection of a URL authorization section as typed rules, fetched once and
 * cached in m_rules.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class UrlAuthorizationSection : ConfigurationSection
{
    /// <summary>
    /// Null until Rules is first read.
    /// </summary>
    private UrlAuthorizationRuleCollection m_rules;

    public UrlAuthorizationRuleCollection Rules
    {
        get
        {
            if (null == m_rules)
            {
                this.m_rules = (UrlAuthorizationRuleCollection)this.GetCollection(typeof(UrlAuthorizationRuleCollection));
            }
            return this.m_rules;
        }
    }

    public UrlAuthorizationSection()
    {
    }
}
