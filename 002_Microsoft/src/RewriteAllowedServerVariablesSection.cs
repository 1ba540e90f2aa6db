/*
 * Exposes the default collection of the allowed server variables section through a typed property,
 * looked up once and cached.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class RewriteAllowedServerVariablesSection : ConfigurationSection
{
    private RewriteAllowedServerVariablesCollection m_variables;

    public RewriteAllowedServerVariablesCollection Variables
    {
        get
        {
            // GetCollection runs only once per section object; later reads reuse the field.
            if (m_variables == null)
            {
                this.m_variables = (RewriteAllowedServerVariablesCollection)this.GetCollection(typeof(RewriteAllowedServerVariablesCollection));
            }
            return this.m_variables;
        }
    }

    public RewriteAllowedServerVariablesSection()
    {
    }
}
