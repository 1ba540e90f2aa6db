/*
 * Models an inbound rewrite rule. Name, enabled flag, pattern syntax and stop-processing are
 * attributes, while match, conditions, server variables and action are nested parts. Each nested
 * part is looked up on first read and kept in a private field, so later reads return the same
 * wrapper without another lookup. Match and action come from child elements, while conditions and
 * server variables come from collections.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class RewriteRuleElement :Microsoft.Web.Administration.ConfigurationElement
    {
        /// <summary>
        /// Every scalar read unboxes the value afresh from the element; only the nested parts below
        /// are cached.
        /// </summary>
        public System.String Name { get { return (System.String)this.GetAttributeValue("name"); } set {this.SetAttributeValue("name", value);}}
        public Boolean Enabled { get { return (Boolean)this.GetAttributeValue("enabled"); } set {this.SetAttributeValue("enabled", value);}}
        public RewriteRulePatternSyntax PatternSyntax { get { return (RewriteRulePatternSyntax)this.GetAttributeValue("patternSyntax"); } set {this.SetAttributeValue("patternSyntax", value);}}
        public Boolean StopProcessing { get { return (Boolean)this.GetAttributeValue("stopProcessing"); } set {this.SetAttributeValue("stopProcessing", value);}}
        /// <summary>
        /// Cache for Match; it is null until first read and is fetched again if the lookup returned
        /// null.
        /// </summary>
        private RewriteRuleMatchElement m_match;
        public RewriteRuleMatchElement Match
        {
            get
            {
                if (m_match == null)
                {
                    System.String name = "match";
                    m_match = (RewriteRuleMatchElement)this.GetChildElement(name, typeof(RewriteRuleMatchElement));
                }
                return m_match;
            }
        }
        /// <summary>
        /// Cache for the conditions collection, filled by GetCollection on first read.
        /// </summary>
        private RewriteRuleConditionCollection m_conditions;
        public RewriteRuleConditionCollection Conditions
        {
            get
            {
                if (m_conditions == null)
                {
                    System.String name = "conditions";
                    m_conditions = (RewriteRuleConditionCollection)this.GetCollection(name, typeof(RewriteRuleConditionCollection));
                }
                return m_conditions;
            }
        }
        /// <summary>
        /// Cache for the serverVariables collection, filled the same lazy way.
        /// </summary>
        private RewriteRuleServerVariableCollection m_serverVariables;
        public RewriteRuleServerVariableCollection ServerVariables
        {
            get
            {
                if (m_serverVariables == null)
                {
                    System.String name = "serverVariables";
                    m_serverVariables = (RewriteRuleServerVariableCollection)this.GetCollection(name, typeof(RewriteRuleServerVariableCollection));
                }
                return m_serverVariables;
            }
        }
        /// <summary>
        /// Cache for the action child element, filled on first read.
        /// </summary>
        private RewriteRuleActionElement m_action;
        public RewriteRuleActionElement Action
        {
            get
            {
                if (m_action == null)
                {
                    System.String name = "action";
                    m_action = (RewriteRuleActionElement)this.GetChildElement(name, typeof(RewriteRuleActionElement));
                }
                return m_action;
            }
        }
    }
}
