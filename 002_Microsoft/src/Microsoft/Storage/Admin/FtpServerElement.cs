/*
 * Gives write-only access to the FTP server's serverAutoStart attribute, passing the flag directly
 * to SetAttributeValue.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpServerElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public Boolean ServerAutoStart { set {this.SetAttributeValue("serverAutoStart", value);}}
    }
}
