/*
 * Models an outbound rewrite rule. Name, precondition, pattern syntax and stop-processing are
 * scalar attributes, while match, conditions and action are nested parts. Each nested part is
 * fetched on first read and cached in a private field, so repeated reads return the same wrapper
 * and GetChildElement or GetCollection runs once per instance.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class RewriteOutboundRuleElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Name { get { return (System.String)this.GetAttributeValue("name"); } set {this.SetAttributeValue("name", value);}}
        /// <summary>
        /// PreCondition is only a string here, and nothing checks it against any defined
        /// precondition.
        /// </summary>
        public System.String PreCondition { get { return (System.String)this.GetAttributeValue("preCondition"); } set {this.SetAttributeValue("preCondition", value);}}
        public RewriteRulePatternSyntax PatternSyntax { get { return (RewriteRulePatternSyntax)this.GetAttributeValue("patternSyntax"); } set {this.SetAttributeValue("patternSyntax", value);}}
        public Boolean StopProcessing { get { return (Boolean)this.GetAttributeValue("stopProcessing"); } set {this.SetAttributeValue("stopProcessing", value);}}
        /// <summary>
        /// Stays null until Match is first read; if GetChildElement returned null, the lookup would
        /// run again next time.
        /// </summary>
        private RewriteOutboundRuleMatchElement m_match;
        public RewriteOutboundRuleMatchElement Match
        {
            get
            {
                if (m_match == null)
                {
                    System.String name = "match";
                    m_match = (RewriteOutboundRuleMatchElement)this.GetChildElement(name, typeof(RewriteOutboundRuleMatchElement));
                }
                return m_match;
            }
        }
        /// <summary>
        /// Filled lazily from the conditions collection, in the same way as m_match.
        /// </summary>
        private RewriteOutboundRuleConditionCollection m_conditions;
        public RewriteOutboundRuleConditionCollection Conditions
        {
            get
            {
                if (m_conditions == null)
                {
                    System.String name = "conditions";
                    m_conditions = (RewriteOutboundRuleConditionCollection)this.GetCollection(name, typeof(RewriteOutboundRuleConditionCollection));
                }
                return m_conditions;
            }
        }
        /// <summary>
        /// Filled lazily from the action child element on first read.
        /// </summary>
        private RewriteOutboundRuleActionElement m_action;
        public RewriteOutboundRuleActionElement Action
        {
            get
            {
                if (m_action == null)
                {
                    System.String name = "action";
                    m_action = (RewriteOutboundRuleActionElement)this.GetChildElement(name, typeof(RewriteOutboundRuleActionElement));
                }
                return m_action;
            }
        }
    }
}
