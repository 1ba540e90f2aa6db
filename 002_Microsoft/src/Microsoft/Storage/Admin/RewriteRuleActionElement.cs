/*
 * Action of an inbound rewrite rule: type, target URL, query string and logging flags, redirect
 * type, and status code, substatus, reason and description, all mapped one-to-one onto attributes.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class RewriteRuleActionElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public RewriteRuleActionType Type { get { return (RewriteRuleActionType)this.GetAttributeValue("type"); } set {this.SetAttributeValue("type", value);}}
        public System.String Url { get { return (System.String)this.GetAttributeValue("url"); } set {this.SetAttributeValue("url", value);}}
        public Boolean AppendQueryString { get { return (Boolean)this.GetAttributeValue("appendQueryString"); } set {this.SetAttributeValue("appendQueryString", value);}}
        public Boolean LogRewrittenUrl { get { return (Boolean)this.GetAttributeValue("logRewrittenUrl"); } set {this.SetAttributeValue("logRewrittenUrl", value);}}
        /// <summary>
        /// Enum attributes are unboxed directly, so the stored value must match the enum or its
        /// underlying type, or the read throws.
        /// </summary>
        public RewriteRuleActionRedirectType RedirectType { get { return (RewriteRuleActionRedirectType)this.GetAttributeValue("redirectType"); } set {this.SetAttributeValue("redirectType", value);}}
        /// <summary>
        /// Status codes are unboxed as Int64, so an attribute holding a boxed Int32 would throw
        /// InvalidCastException on read.
        /// </summary>
        public System.Int64 StatusCode { get { return (System.Int64)this.GetAttributeValue("statusCode"); } set {this.SetAttributeValue("statusCode", value);}}
        public System.Int64 SubStatusCode { get { return (System.Int64)this.GetAttributeValue("subStatusCode"); } set {this.SetAttributeValue("subStatusCode", value);}}
        /// <summary>
        /// Reason and description are free strings, and nothing here ties them to the status code.
        /// </summary>
        public System.String StatusReason { get { return (System.String)this.GetAttributeValue("statusReason"); } set {this.SetAttributeValue("statusReason", value);}}
        public System.String StatusDescription { get { return (System.String)this.GetAttributeValue("statusDescription"); } set {this.SetAttributeValue("statusDescription", value);}}
    }
}
