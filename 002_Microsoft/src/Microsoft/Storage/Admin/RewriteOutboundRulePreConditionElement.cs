/*
 * Describes an outbound rule precondition by name, logical grouping and pattern syntax, and
 * exposes its conditions collection, which is fetched once and cached.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class RewriteOutboundRulePreConditionElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Name { get { return (System.String)this.GetAttributeValue("name"); } set {this.SetAttributeValue("name", value);}}
        public RewriteRuleConditionsLogicalGrouping LogicalGrouping { get { return (RewriteRuleConditionsLogicalGrouping)this.GetAttributeValue("logicalGrouping"); } set {this.SetAttributeValue("logicalGrouping", value);}}
        public RewriteRulePatternSyntax PatternSyntax { get { return (RewriteRulePatternSyntax)this.GetAttributeValue("patternSyntax"); } set {this.SetAttributeValue("patternSyntax", value);}}

        /// <summary>
        /// Stays null until Conditions is first read.
        /// </summary>
        private RewriteOutboundRulePreConditionConditionCollection m_conditions;
        public RewriteOutboundRulePreConditionConditionCollection Conditions
        {
            get
            {
                // Unlike the other collection properties here, GetCollection is called with only
                // the type and no child element name. The ?? assignment caches the result on first
                // read.
                return m_conditions ??
                    (m_conditions = (RewriteOutboundRulePreConditionConditionCollection) GetCollection(typeof (RewriteOutboundRulePreConditionConditionCollection)));
            }
        }
    }
}
