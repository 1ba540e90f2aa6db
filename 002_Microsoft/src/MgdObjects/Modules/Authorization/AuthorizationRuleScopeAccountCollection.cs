/*
 * Holds the accounts of an authorization rule scope, keyed by Name. The indexer finds one account
 * by a case-insensitive scan, and Add creates an element through CreateNewElement, names it and
 * appends it.
 */
using System.Management.Instrumentation;
using System.Xml.XPath;
using Microsoft.Win32;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Authorization
{
    internal sealed class AuthorizationRuleScopeAccountCollection : ConfigurationElementCollectionBase<AuthorizationRuleScopeAccountElement>
    {
        /// <summary>
        /// Returns the first account whose Name equals name ignoring case, for example "Admins"
        /// matching "admins", or null when none matches.
        /// </summary>
        public AuthorizationRuleScopeAccountElement this[string name]
        {
            get
            {
                foreach (AuthorizationRuleScopeAccountElement element in this)
                {
                    if (string.Compare(element.Name, name, true) == 0)
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Appends without checking whether an account with this name already exists.
        /// </summary>
        public AuthorizationRuleScopeAccountElement Add(string name)
        {
            AuthorizationRuleScopeAccountElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override AuthorizationRuleScopeAccountElement CreateNewElement(string elementTagName)
        {
            return new AuthorizationRuleScopeAccountElement();
        }
    }
}
