/*
 * Holds outbound rule preconditions keyed by Name. Lookup is a case-insensitive scan, and Add
 * creates a named precondition and appends it.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.UrlRewrite.Preconditions
{
    internal sealed class RewriteOutboundRulePreConditionCollection : ConfigurationElementCollectionBase<RewriteOutboundRulePreConditionElement>
    {
        /// <summary>
        /// Returns the first precondition whose Name equals name ignoring case, for example
        /// "IsHTML" matching "ishtml", or null when none matches.
        /// </summary>
        public RewriteOutboundRulePreConditionElement this[string name]
        {
            get
            {
                foreach (RewriteOutboundRulePreConditionElement element in this)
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
        /// Only the name is set; the precondition's own conditions are added to the returned
        /// element afterwards.
        /// </summary>
        public RewriteOutboundRulePreConditionElement Add(string name)
        {
            RewriteOutboundRulePreConditionElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override RewriteOutboundRulePreConditionElement CreateNewElement(string elementTagName)
        {
            return new RewriteOutboundRulePreConditionElement();
        }
    }
}
