/*
 * Holds the FTP SSL settings: the control and data channel policies, plus the server certificate
 * hash and store name, each mapped onto one attribute.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpSslElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public ControlChannelPolicyType ControlChannelPolicy { get { return (ControlChannelPolicyType)this.GetAttributeValue("controlChannelPolicy"); } set {this.SetAttributeValue("controlChannelPolicy", value);}}
        public DataChannelPolicyType DataChannelPolicy { get { return (DataChannelPolicyType)this.GetAttributeValue("dataChannelPolicy"); } set {this.SetAttributeValue("dataChannelPolicy", value);}}
        /// <summary>
        /// Stored as a plain string; the wrapper neither checks its format nor looks up a matching
        /// certificate.
        /// </summary>
        public System.String ServerCertHash { get { return (System.String)this.GetAttributeValue("serverCertHash"); } set {this.SetAttributeValue("serverCertHash", value);}}
        public System.String ServerCertStoreName { get { return (System.String)this.GetAttributeValue("serverCertStoreName"); } set {this.SetAttributeValue("serverCertStoreName", value);}}
    }
}
