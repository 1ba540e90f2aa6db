/*
 * Exposes the initialization page and host name of an application initialization entry as string
 * properties that read and write the underlying attributes directly.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class ApplicationInitializationElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String InitializationPage { get { return (System.String)this.GetAttributeValue("initializationPage"); } set {this.SetAttributeValue("initializationPage", value);}}
        public System.String HostName { get { return (System.String)this.GetAttributeValue("hostName"); } set {this.SetAttributeValue("hostName", value);}}
    }
}
