/*
 * One condition of an outbound rewrite rule: an input string, a match type, a pattern, and
 * ignoreCase and negate flags, all stored as attributes.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class RewriteOutboundRuleConditionElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Input { get { return (System.String)this.GetAttributeValue("input"); } set {this.SetAttributeValue("input", value);}}
        public RewriteOutboundRuleConditionMatchType MatchType { get { return (RewriteOutboundRuleConditionMatchType)this.GetAttributeValue("matchType"); } set {this.SetAttributeValue("matchType", value);}}
        public System.String Pattern { get { return (System.String)this.GetAttributeValue("pattern"); } set {this.SetAttributeValue("pattern", value);}}
        /// <summary>
        /// Both flags are unboxed to Boolean on read, so an attribute value that is not a Boolean
        /// throws InvalidCastException.
        /// </summary>
        public Boolean IgnoreCase { get { return (Boolean)this.GetAttributeValue("ignoreCase"); } set {this.SetAttributeValue("ignoreCase", value);}}
        public Boolean Negate { get { return (Boolean)this.GetAttributeValue("negate"); } set {this.SetAttributeValue("negate", value);}}
    }
}
