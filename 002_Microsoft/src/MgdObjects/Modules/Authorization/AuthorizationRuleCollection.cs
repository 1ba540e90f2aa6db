/*
 * Holds authorization rule scopes keyed by path. It supports case-insensitive lookup of one scope,
 * gathering a scope together with the scopes that IsChildOf places beneath it, and creating a new
 * scope from a path. New elements come from CreateNewElement through the base CreateElement, get
 * their Path, and are then appended by the base Add.
 */
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.IO;
using System.Xml.XPath;
using Microsoft.Win32;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Authorization
{
    internal sealed class AuthorizationRuleCollection : ConfigurationElementCollectionBase<AuthorizationRuleScopeElement>
    {
        /// <summary>
        /// Linear scan that returns the first element whose Path equals path ignoring case, or null
        /// when none matches; for example "/Site" finds an element stored as "/site".
        /// </summary>
        public AuthorizationRuleScopeElement this[string path]
        {
            get
            {
                foreach (AuthorizationRuleScopeElement element in this)
                {
                    if (string.Compare(element.Path, path, true) == 0)
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a new list, in collection order, of the element whose path equals scope ignoring
        /// case plus every element that IsChildOf accepts for scope; the list is empty when nothing
        /// matches.
        /// </summary>
        public List<AuthorizationRuleScopeElement> getWithChildren(string scope)
        {
            List<AuthorizationRuleScopeElement> list = new List<AuthorizationRuleScopeElement>();
            foreach (AuthorizationRuleScopeElement element in this)
            {
                if ((string.Compare(element.Path, scope, true) == 0) || element.IsChildOf(scope))
                {
                    list.Add(element);
                }
            }
            return list;
        }

        /// <summary>
        /// Path is set before appending so the stored element carries its key; no lookup is done
        /// first.
        /// </summary>
        public AuthorizationRuleScopeElement Add(string path)
        {
            AuthorizationRuleScopeElement element = base.CreateElement();
            element.Path = path;
            return base.Add(element);
        }

        protected override AuthorizationRuleScopeElement CreateNewElement(string elementTagName)
        {
            return new AuthorizationRuleScopeElement();
        }
    }
}
