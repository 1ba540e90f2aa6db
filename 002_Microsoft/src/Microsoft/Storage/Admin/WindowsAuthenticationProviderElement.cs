/*
 * One Windows authentication provider entry, whose single value attribute is read and written as a
 * string.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class WindowsAuthenticationProviderElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Value { get { return (System.String)this.GetAttributeValue("value"); } set {this.SetAttributeValue("value", value);}}
    }
}
