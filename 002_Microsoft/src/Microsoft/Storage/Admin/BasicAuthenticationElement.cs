/*
 * Typed wrapper over a basic authentication element: the enabled flag and the default logon domain
 * can be read and written, while the logon method can only be set.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class BasicAuthenticationElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public Boolean Enabled { get { return (Boolean)this.GetAttributeValue("enabled"); } set {this.SetAttributeValue("enabled", value);}}
        public System.String DefaultLogonDomain { get { return (System.String)this.GetAttributeValue("defaultLogonDomain"); } set {this.SetAttributeValue("defaultLogonDomain", value);}}
        /// <summary>
        /// System.Enum accepts any enum type, and there is no getter.
        /// </summary>
        public System.Enum LogonMethod { set {this.SetAttributeValue("logonMethod", value);}}
    }
}
