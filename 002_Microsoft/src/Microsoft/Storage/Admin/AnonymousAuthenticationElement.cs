/*
 * Typed wrapper over an anonymous authentication element: each property reads or writes one named
 * attribute through the base element's accessors, and reads are unboxed to the property's type.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class AnonymousAuthenticationElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public Boolean Enabled { get { return (Boolean)this.GetAttributeValue("enabled"); } set {this.SetAttributeValue("enabled", value);}}
        public System.String DefaultLogonDomain { get { return (System.String)this.GetAttributeValue("defaultLogonDomain"); } set {this.SetAttributeValue("defaultLogonDomain", value);}}
        /// <summary>
        /// This is write-only and typed as System.Enum, so a value of any enum type is passed
        /// unchanged to the logonMethod attribute.
        /// </summary>
        public System.Enum LogonMethod { set {this.SetAttributeValue("logonMethod", value);}}
        public System.String Password { set {this.SetAttributeValue("password", value);}}
        public System.String UserName { get { return (System.String)this.GetAttributeValue("userName"); } set {this.SetAttributeValue("userName", value);}}
    }
}
