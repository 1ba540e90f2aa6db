/*
 * Looks up management delegation rules by the combination of providers, actions and path.
 */
using System.IO;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Management.Authorization
{
    internal sealed class ManagementDelegationRuleCollection : ConfigurationElementCollectionBase<ManagementDelegationRuleElement>
    {
        /// <summary>
        /// Returns the first rule whose Providers, Actions and Path all equal the arguments
        /// ignoring case, or null when any one of the three differs for every rule.
        /// </summary>
        public ManagementDelegationRuleElement Get(string providers, string actions, string path)
        {
            foreach (ManagementDelegationRuleElement element in this)
            {
                if (((string.Compare(element.Providers, providers, true) == 0) && (string.Compare(element.Actions, actions, true) == 0)) && (string.Compare(element.Path, path, true) == 0))
                {
                    return element;
                }
            }
            return null;
        }
    }
}
