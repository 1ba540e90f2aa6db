/*
 * Action of an outbound rewrite rule: the action type and its value, each mapped directly onto the
 * type and value attributes.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class RewriteOutboundRuleActionElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public RewriteOutboundRuleActionType Type { get { return (RewriteOutboundRuleActionType)this.GetAttributeValue("type"); } set {this.SetAttributeValue("type", value);}}
        public System.String Value { get { return (System.String)this.GetAttributeValue("value"); } set {this.SetAttributeValue("value", value);}}
    }
}
