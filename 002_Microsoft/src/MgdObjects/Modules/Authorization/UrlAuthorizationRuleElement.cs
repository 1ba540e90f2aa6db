/*
 * Exposes one URL authorization rule as typed properties over its configuration attributes
 * "accessType", "users", "roles" and "verbs". Each getter reads the named attribute and casts it,
 * and each setter writes the value straight back under the same name.
 */
using Microsoft.Win32;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Authorization
{
    internal sealed class UrlAuthorizationRuleElement : ConfigurationElement
    {
        public UrlAuthorizationRuleAccessType AccessType
        {
            get
            {
                // This is a direct cast, so the stored attribute value must already be a
                // UrlAuthorizationRuleAccessType.
                return (UrlAuthorizationRuleAccessType)this.GetAttributeValue("accessType");
            }

            set
            {
                this.SetAttributeValue("accessType", value);
            }
        }

        public string Users
        {
            get
            {
                // Users and Roles hold the raw attribute strings; no splitting or parsing of lists
                // happens here.
                return (string)this.GetAttributeValue("users");
            }

            set
            {
                this.SetAttributeValue("users", value);
            }
        }

        public string Roles
        {
            get
            {
                return (string)this.GetAttributeValue("roles");
            }

            set
            {
                this.SetAttributeValue("roles", value);
            }
        }

        public string Verbs
        {
            get
            {
                return (string)this.GetAttributeValue("verbs");
            }

            set
            {
                this.SetAttributeValue("verbs", value);
            }
        }
    }
}
