/*
 * Exposes the rules collection of a management delegation section, fetched once and cached.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class ManagementDelegationSection : ConfigurationSection
{
    private ManagementDelegationRuleCollection m_rules;

    public ManagementDelegationRuleCollection Rules
    {
        get
        {
            if (m_rules == null)
            {
                // No name is passed, so GetCollection returns the section's default collection,
                // typed as the given class.
                this.m_rules = (ManagementDelegationRuleCollection)this.GetCollection(typeof(ManagementDelegationRuleCollection));
            }
            return this.m_rules;
        }
    }

    public ManagementDelegationSection()
    {
    }
}
