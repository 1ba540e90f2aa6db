/*
 * Holds the server variables that a rewrite rule sets, keyed by Name. Lookup ignores case, and Add
 * creates a named variable and appends it.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.UrlRewrite.RuleServerVariables
{
    internal sealed class RewriteRuleServerVariableCollection : ConfigurationElementCollectionBase<RewriteRuleServerVariableElement>
    {
        /// <summary>
        /// Returns the first variable whose Name equals name ignoring case, for example "HTTP_HOST"
        /// matching "http_host", or null when none matches.
        /// </summary>
        public RewriteRuleServerVariableElement this[string name]
        {
            get
            {
                foreach (RewriteRuleServerVariableElement element in this)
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
        /// Only Name is set before appending; any value is left for the caller to set on the
        /// returned element.
        /// </summary>
        public RewriteRuleServerVariableElement Add(string name)
        {
            RewriteRuleServerVariableElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override RewriteRuleServerVariableElement CreateNewElement(string elementTagName)
        {
            return new RewriteRuleServerVariableElement();
        }
    }
}
