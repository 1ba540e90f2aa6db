/*
 * Represents one FTP authorization rule: its access type, roles, users and permissions, each read
 * and written as an attribute.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpAuthorizationElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public FtpAccessType AccessType { get { return (FtpAccessType)this.GetAttributeValue("accessType"); } set {this.SetAttributeValue("accessType", value);}}
        public System.String Roles { get { return (System.String)this.GetAttributeValue("roles"); } set {this.SetAttributeValue("roles", value);}}
        public System.String Users { get { return (System.String)this.GetAttributeValue("users"); } set {this.SetAttributeValue("users", value);}}
        /// <summary>
        /// The value is unboxed directly to FtpPermissions, so the attribute must hold that enum or
        /// its underlying integer type, or the read throws InvalidCastException.
        /// </summary>
        public FtpPermissions Permissions { get { return (FtpPermissions)this.GetAttributeValue("permissions"); } set {this.SetAttributeValue("permissions", value);}}
    }
}
