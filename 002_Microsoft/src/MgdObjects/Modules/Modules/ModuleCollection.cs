/*
 * Holds module entries keyed by Name. Lookup uses exact, case-sensitive matching, and Add creates
 * a named module element and appends it.
 */
using Microsoft.Win32;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Modules
{
    internal sealed class ModuleCollection : ConfigurationElementCollectionBase<ModuleElement>
    {
        public ModuleElement this[string name]
        {
            get
            {
                foreach (ModuleElement element in this)
                {
                    // == is ordinal and case-sensitive, so "StaticCompressionModule" does not
                    // match "staticcompressionmodule".
                    if (element.Name == name)
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Sets Name before appending, without checking for an existing module.
        /// </summary>
        public ModuleElement Add(string name)
        {
            ModuleElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override ModuleElement CreateNewElement(string elementTagName)
        {
            return new ModuleElement();
        }
    }
}
