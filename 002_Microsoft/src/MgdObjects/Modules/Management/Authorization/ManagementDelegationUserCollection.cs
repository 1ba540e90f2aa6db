/*
 * Holds management delegation users keyed by Name. Lookup ignores case, and Add creates a named
 * user element and appends it.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Management.Authorization
{
    internal sealed class ManagementDelegationUserCollection : ConfigurationElementCollectionBase<ManagementDelegationUserElement>
    {
        public ManagementDelegationUserElement this[string name]
        {
            get
            {
                foreach (ManagementDelegationUserElement element in this)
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
        /// Only the name is set here; no existing user with the same name is searched for.
        /// </summary>
        public ManagementDelegationUserElement Add(string name)
        {
            ManagementDelegationUserElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override ManagementDelegationUserElement CreateNewElement(string elementTagName)
        {
            return new ManagementDelegationUserElement();
        }
    }
}
