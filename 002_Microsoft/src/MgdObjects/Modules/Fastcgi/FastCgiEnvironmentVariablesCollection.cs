/*
 * Holds the environment variables of a FastCGI application, keyed by Name. Lookup ignores case,
 * and Add creates a named variable and appends it.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Fastcgi
{
    internal sealed class FastCgiEnvironmentVariablesCollection : ConfigurationElementCollectionBase<FastCgiEnvironmentVariableElement>
    {
        /// <summary>
        /// Returns the first variable whose Name equals name ignoring case, for example "PATH"
        /// matching "Path", or null when none matches.
        /// </summary>
        public FastCgiEnvironmentVariableElement this[string name]
        {
            get
            {
                foreach (FastCgiEnvironmentVariableElement element in this)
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
        /// Only the name is set here; any value is left for the caller to set on the returned
        /// element.
        /// </summary>
        public FastCgiEnvironmentVariableElement Add(string name)
        {
            FastCgiEnvironmentVariableElement element = base.CreateElement();
            element.Name = name;
            return base.Add(element);
        }

        protected override FastCgiEnvironmentVariableElement CreateNewElement(string elementTagName)
        {
            return new FastCgiEnvironmentVariableElement();
        }
    }
}
