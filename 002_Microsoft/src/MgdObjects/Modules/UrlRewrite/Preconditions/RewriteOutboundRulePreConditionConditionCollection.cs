/*
 * Holds the conditions inside an outbound rule precondition and reuses the outbound rule condition
 * element type. Add sets only the input and pattern.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.UrlRewrite.Preconditions
{
    internal sealed class RewriteOutboundRulePreConditionConditionCollection : ConfigurationElementCollectionBase<RewriteOutboundRuleConditionElement>
    {
        /// <summary>
        /// MatchType, IgnoreCase and Negate are not set here, so they keep whatever defaults the
        /// new element has.
        /// </summary>
        public RewriteOutboundRuleConditionElement Add(string input, string pattern)
        {
            RewriteOutboundRuleConditionElement element = base.CreateElement();
            element.Input = input;
            element.Pattern = pattern;
            return base.Add(element);
        }

        protected override RewriteOutboundRuleConditionElement CreateNewElement(string elementTagName)
        {
            return new RewriteOutboundRuleConditionElement();
        }
    }
}
