using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements an authorization rule scope element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the scope schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class AuthorizationRuleScopeElement : ConfigurationElement
    {
        /// <summary>
        /// Cached accounts collection, null until first read.
        /// </summary>
        AuthorizationRuleScopeAccountCollection m_accounts = null;

#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the path attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Path
        {
            get { return (string)this["path"]; } set { this["path"] = value; }
        }

        /// <summary>
        /// Gets the accounts collection
        /// from the underlying configuration system.
        /// </summary>
        public AuthorizationRuleScopeAccountCollection Accounts
        {
            get
            {
                if (m_accounts == null)
                {
                    // Accounts are this element's default collection, so the unnamed overload is
                    // used.
                    m_accounts = (AuthorizationRuleScopeAccountCollection)base.GetCollection(typeof(AuthorizationRuleScopeAccountCollection));
                }
                return m_accounts;
            }
        }

        /// <summary>
        /// True only when Path lies strictly below scope, compared ignoring case.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsChildOf(string scope)
        {
            if (scope.Length < Path.Length)
            {
                // Make sure the scope is followed by a "/"
                string nextScopeExpect = scope + "/";
                // scope is shorter than Path, so scope.Length + 1 never runs past its end. With
                // scope "/site", the Path "/Site/app" gives "/Site/", which matches "/site/"; the
                // Path "/siteX" does not.
                if (String.Compare(Path.Substring(0, scope.Length + 1), nextScopeExpect, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public string getRelativePath(string scope)
        {
            string localPath;

            // Non-children, including a Path equal to scope, give an empty string.
            if (IsChildOf(scope))
            {
                // Get the relative path from the Site scope
                int startIndex = scope.Length + 1;
                // Skips the scope and its slash: "/site/app" under "/site" gives "app".
                localPath = Path.Substring(startIndex);
            }
            else
            {
                localPath = String.Empty;
            }

            return localPath;
        }
    }
}
