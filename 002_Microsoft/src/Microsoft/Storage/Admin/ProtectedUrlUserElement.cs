/*
 * One user entry of a protected URL, with its user name and password read and written as string
 * attributes.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class ProtectedUrlUserElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String UserName { get { return (System.String)this.GetAttributeValue("userName"); } set {this.SetAttributeValue("userName", value);}}
        /// <summary>
        /// The password is passed through exactly as given, with no hashing or encoding here.
        /// </summary>
        public System.String Password { get { return (System.String)this.GetAttributeValue("password"); } set {this.SetAttributeValue("password", value);}}
    }
}
