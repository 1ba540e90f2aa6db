/*
 * Reads and writes the externalIp4Address attribute of FTP firewall support as a plain string, and
 * does not check its format.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpFirewallSupportElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String ExternalIp4Address { get { return (System.String)this.GetAttributeValue("externalIp4Address"); } set {this.SetAttributeValue("externalIp4Address", value);}}
    }
}
