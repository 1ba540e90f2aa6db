/*
 * Exposes the authorizationRules collection of a management authorization section, fetching it by
 * element name once and caching it for later reads.
 */
using Microsoft.Web.Administration;
using System;

[System.Reflection.DefaultMember("Item")]
internal sealed class ManagementAuthorizationSection : ConfigurationSection
{
    private AuthorizationRuleCollection m_authorizationRules;

    public AuthorizationRuleCollection AuthorizationRules
    {
        get
        {
            // Null means the collection has not been fetched yet.
            if (m_authorizationRules == null)
            {
                this.m_authorizationRules = (AuthorizationRuleCollection)this.GetCollection("authorizationRules", typeof(AuthorizationRuleCollection));
            }
            return this.m_authorizationRules;
        }
    }

    public ManagementAuthorizationSection()
    {
    }
}
