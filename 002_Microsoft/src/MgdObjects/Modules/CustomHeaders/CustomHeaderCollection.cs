/*
 * Holds custom headers keyed by Name. The indexer matches names without regard to case, and Add
 * appends a header with its name and value set.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.CustomHeaders
{
    internal sealed class CustomHeaderCollection : ConfigurationElementCollectionBase<CustomHeaderElement>
    {
        /// <summary>
        /// Returns the first header whose Name equals name ignoring case, for example "X-Test"
        /// matching "x-test", or null when none matches.
        /// </summary>
        public CustomHeaderElement this[string name]
        {
            get
            {
                foreach (CustomHeaderElement element in this)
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
        /// Both name and value are set before base.Add; an existing header with the same name is
        /// not searched for.
        /// </summary>
        public CustomHeaderElement Add(string name, string val)
        {
            CustomHeaderElement element = base.CreateElement();
            element.Name = name;
            element.Value = val;
            return base.Add(element);
        }

        protected override CustomHeaderElement CreateNewElement(string elementTagName)
        {
            return new CustomHeaderElement();
        }
    }
}
