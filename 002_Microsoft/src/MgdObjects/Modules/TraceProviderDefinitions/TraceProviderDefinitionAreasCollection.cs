/*
 * Looks up trace provider areas by name.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.TraceProviderDefinitions
{
    internal sealed class TraceProviderDefinitionAreasCollection : ConfigurationElementCollectionBase<TraceProviderDefinitionAreaElement>
    {
        /// <summary>
        /// Returns the first area whose Name equals name ignoring case, for example "Module"
        /// matching "module", or null when none matches.
        /// </summary>
        public TraceProviderDefinitionAreaElement this[string name]
        {
            get
            {
                foreach (TraceProviderDefinitionAreaElement element in this)
                {
                    if (string.Compare(element.Name, name, true) == 0)
                    {
                        return element;
                    }
                }
                return null;
            }
        }
    }
}
