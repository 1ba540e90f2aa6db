/*
 * Holds the conditions of an outbound rewrite rule. It also exposes the collection's own
 * logicalGrouping and trackAllCaptures attributes as typed properties. Get finds a condition only
 * when all five defining values match, and Add creates a condition with those same five values.
 * Because Add sets exactly the fields that Get compares, an element added with given arguments can
 * be found again with the same arguments.
 */
using System.IO;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.UrlRewrite.Conditions
{
    internal sealed class RewriteOutboundRuleConditionCollection : ConfigurationElementCollectionBase<RewriteOutboundRuleConditionElement>
    {
        /// <summary>
        /// Read and written on the collection element itself, not on any condition; the getter
        /// casts the stored value directly to RewriteRuleConditionsLogicalGrouping.
        /// </summary>
        public RewriteRuleConditionsLogicalGrouping LogicalGrouping
        {
            get
            {
                return (RewriteRuleConditionsLogicalGrouping)base.GetAttributeValue("logicalGrouping");
            }
            set
            {
                base.SetAttributeValue("logicalGrouping", value);
            }
        }

        /// <summary>
        /// Unboxes the stored attribute as bool, so the attribute must hold a boolean value.
        /// </summary>
        public bool TrackAllCaptures
        {
            get
            {
                return (bool)base.GetAttributeValue("trackAllCaptures");
            }
            set
            {
                base.SetAttributeValue("trackAllCaptures", value);
            }
        }

        /// <summary>
        /// Input and Pattern are compared ignoring case, while MatchType, IgnoreCase and Negate
        /// must be exactly equal; for example, a condition that differs only in Negate is not
        /// returned.
        /// </summary>
        public RewriteOutboundRuleConditionElement Get(string input, string pattern, RewriteOutboundRuleConditionMatchType matchType, bool ignoreCase, bool negate)
        {
            foreach (RewriteOutboundRuleConditionElement element in this)
            {
                if ((((string.Compare(element.Input, input, true) == 0) && (string.Compare(element.Pattern, pattern, true) == 0)) && (element.MatchType == matchType)) && ((element.IgnoreCase == ignoreCase) && (element.Negate == negate)))
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets every value that Get compares before appending; no existing matching condition is
        /// looked for first.
        /// </summary>
        public RewriteOutboundRuleConditionElement Add(string input, string pattern, RewriteOutboundRuleConditionMatchType matchType, bool ignoreCase, bool negate)
        {
            RewriteOutboundRuleConditionElement element = base.CreateElement();
            element.Input = input;
            element.Pattern = pattern;
            element.MatchType = matchType;
            element.IgnoreCase = ignoreCase;
            element.Negate = negate;
            return base.Add(element);
        }

        protected override RewriteOutboundRuleConditionElement CreateNewElement(string elementTagName)
        {
            return new RewriteOutboundRuleConditionElement();
        }
    }
}
