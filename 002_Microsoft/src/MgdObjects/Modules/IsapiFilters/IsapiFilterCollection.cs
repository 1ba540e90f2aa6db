/*
 * Holds ISAPI filter entries keyed by Name. Lookup is an indexed scan with exact name matching,
 * and Add creates a filter from a name and a path.
 */
using System.IO;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.IsapiFilters
{
    internal sealed class IsapiFilterCollection : ConfigurationElementCollectionBase<IsapiFilterElement>
    {
        public IsapiFilterElement this[string name]
        {
            get
            {
                for (int i = 0; i < base.Count; i++)
                {
                    IsapiFilterElement element = base[i];
                    // Null slots are skipped, and == makes the match case-sensitive, so
                    // "Compression" does not match "compression".
                    if ((element != null) && (element.Name == name))
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Name and Path are both set before base.Add appends the filter.
        /// </summary>
        public IsapiFilterElement Add(string name, string path)
        {
            IsapiFilterElement element = base.CreateElement();
            element.Name = name;
            element.Path = path;
            return base.Add(element);
        }

        protected override IsapiFilterElement CreateNewElement(string elementTagName)
        {
            return new IsapiFilterElement();
        }
    }
}
