/*
 * One trace area entry of a failed-request rule: provider name, the areas string and a verbosity
 * level, each read and written as an attribute.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class TraceFailedRequestsRuleTraceAreaElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Provider { get { return (System.String)this.GetAttributeValue("provider"); } set {this.SetAttributeValue("provider", value);}}
        public System.String Areas { get { return (System.String)this.GetAttributeValue("areas"); } set {this.SetAttributeValue("areas", value);}}
        /// <summary>
        /// Verbosity is unboxed straight to TraceAreaVerbosityType on read.
        /// </summary>
        public TraceAreaVerbosityType Verbosity { get { return (TraceAreaVerbosityType)this.GetAttributeValue("verbosity"); } set {this.SetAttributeValue("verbosity", value);}}
    }
}
