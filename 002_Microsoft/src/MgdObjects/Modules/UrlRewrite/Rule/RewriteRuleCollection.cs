/*
 * Holds inbound rewrite rules keyed by Name. Lookup is a case-insensitive scan, and Add creates a
 * named rule and appends it to the end.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.UrlRewrite.Rule
{
    internal sealed class RewriteRuleCollection : ConfigurationElementCollectionBase<RewriteRuleElement>
    {
        /// <summary>
        /// Returns the first rule whose Name equals name ignoring case, for example "Redirect"
        /// matching "redirect", or null when none matches.
        /// </summary>
        public RewriteRuleElement this[string name]
        {
            get
            {
                foreach (RewriteRuleElement element in this)
                {
                    if (string.Compare(element.Name, name, true) == 0)
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Only Name is set; other rule settings are made on the returned element.
        /// </summary>
        public RewriteRuleElement Add(string name)
        {
            RewriteRuleElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override RewriteRuleElement CreateNewElement(string elementTagName)
        {
            return new RewriteRuleElement();
        }
    }
}
