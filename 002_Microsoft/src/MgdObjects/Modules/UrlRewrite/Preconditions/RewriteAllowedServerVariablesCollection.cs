/*
 * Holds the server variables that URL rewrite may set, keyed by Name. Lookup ignores case, and Add
 * creates a named entry and appends it.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.UrlRewrite.Preconditions
{
    internal sealed class RewriteAllowedServerVariablesCollection : ConfigurationElementCollectionBase<RewriteAllowedServerVariablesElement>
    {
        /// <summary>
        /// Returns the first entry whose Name equals name ignoring case, for example "HTTP_X_TEST"
        /// matching "http_x_test", or null when none matches.
        /// </summary>
        public RewriteAllowedServerVariablesElement this[string name]
        {
            get
            {
                foreach (RewriteAllowedServerVariablesElement element in this)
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
        /// Sets Name before appending; a duplicate name is not searched for here.
        /// </summary>
        public RewriteAllowedServerVariablesElement Add(string name)
        {
            RewriteAllowedServerVariablesElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override RewriteAllowedServerVariablesElement CreateNewElement(string elementTagName)
        {
            return new RewriteAllowedServerVariablesElement();
        }
    }
}
