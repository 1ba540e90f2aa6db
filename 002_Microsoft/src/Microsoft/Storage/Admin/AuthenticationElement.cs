/*
 * Groups the basic and anonymous authentication sections and returns each one as its typed wrapper
 * through GetChildElement.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class AuthenticationElement :Microsoft.Web.Administration.ConfigurationElement
    {
        /// <summary>
        /// No field caches the result, so every read calls GetChildElement again.
        /// </summary>
        public BasicAuthenticationElement BasicAuthentication
        {
            get
            {
                System.String name = "basicAuthentication";
                return (BasicAuthenticationElement)this.GetChildElement(name, typeof(BasicAuthenticationElement));
            }
        }
        /// <summary>
        /// The cast relies on GetChildElement creating the child as the requested wrapper type.
        /// </summary>
        public AnonymousAuthenticationElement AnonymousAuthentication
        {
            get
            {
                System.String name = "anonymousAuthentication";
                return (AnonymousAuthenticationElement)this.GetChildElement(name, typeof(AnonymousAuthenticationElement));
            }
        }
    }
}
