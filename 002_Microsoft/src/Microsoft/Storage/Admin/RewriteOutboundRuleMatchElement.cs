/*
 * Match settings of an outbound rule: the tag filter, a server variable, a pattern, and ignoreCase
 * and negate flags, each read and written as an attribute.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class RewriteOutboundRuleMatchElement :Microsoft.Web.Administration.ConfigurationElement
    {
        /// <summary>
        /// The tag filter is unboxed straight to RewriteOutboundRuleFilterByTagsMatchType, so the
        /// attribute must hold that enum or its underlying integer type.
        /// </summary>
        public RewriteOutboundRuleFilterByTagsMatchType FilterByTags { get { return (RewriteOutboundRuleFilterByTagsMatchType)this.GetAttributeValue("filterByTags"); } set {this.SetAttributeValue("filterByTags", value);}}
        public System.String ServerVariable { get { return (System.String)this.GetAttributeValue("serverVariable"); } set {this.SetAttributeValue("serverVariable", value);}}
        public System.String Pattern { get { return (System.String)this.GetAttributeValue("pattern"); } set {this.SetAttributeValue("pattern", value);}}
        public Boolean IgnoreCase { get { return (Boolean)this.GetAttributeValue("ignoreCase"); } set {this.SetAttributeValue("ignoreCase", value);}}
        public Boolean Negate { get { return (Boolean)this.GetAttributeValue("negate"); } set {this.SetAttributeValue("negate", value);}}
    }
}
