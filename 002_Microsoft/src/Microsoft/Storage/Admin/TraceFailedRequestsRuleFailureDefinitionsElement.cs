/*
 * Holds a rule's failure status codes as a single string attribute. The string is neither parsed
 * nor validated here.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class TraceFailedRequestsRuleFailureDefinitionsElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String StatusCodes { get { return (System.String)this.GetAttributeValue("statusCodes"); } set {this.SetAttributeValue("statusCodes", value);}}
    }
}
