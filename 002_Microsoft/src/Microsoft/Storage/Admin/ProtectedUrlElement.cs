/*
 * Describes a protected URL by path and realm and exposes its users collection, which is fetched
 * once and then reused.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class ProtectedUrlElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Path { get { return (System.String)this.GetAttributeValue("path"); } set {this.SetAttributeValue("path", value);}}
        public System.String Realm { get { return (System.String)this.GetAttributeValue("realm"); } set {this.SetAttributeValue("realm", value);}}
        /// <summary>
        /// Cache for the users collection; it stays null until Users is first read.
        /// </summary>
        private ProtectedUrlUserCollection m_users;
        public ProtectedUrlUserCollection Users
        {
            get
            {
                // If GetCollection returned null, this check would run again on the next read.
                if (m_users == null)
                {
                    System.String name = "users";
                    m_users = (ProtectedUrlUserCollection)this.GetCollection(name, typeof(ProtectedUrlUserCollection));
                }
                return m_users;
            }
        }
    }
}
