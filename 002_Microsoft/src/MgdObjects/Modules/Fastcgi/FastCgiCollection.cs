/*
 * Holds FastCGI application entries, which are identified by a full path and arguments pair. Get
 * walks the entries by index and delegates matching to each element's isEqual, and Add appends a
 * new entry carrying both values.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Fastcgi
{
    internal sealed class FastCgiCollection : ConfigurationElementCollectionBase<FastCgiElement>
    {
        /// <summary>
        /// Returns the first element at the lowest index for which isEqual accepts fullPath and
        /// arguments, or null when none does.
        /// </summary>
        public FastCgiElement Get(string fullPath, string arguments)
        {
            for (int i = 0; i < base.Count; i++)
            {
                FastCgiElement element = base[i];
                if (element.isEqual(fullPath, arguments))
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// FullPath and Arguments together form the pair that Get later matches on.
        /// </summary>
        public FastCgiElement Add(string fullPath, string arguments)
        {
            FastCgiElement element = base.CreateElement();
            element.FullPath = fullPath;
            element.Arguments = arguments;
            return base.Add(element);
        }

        protected override FastCgiElement CreateNewElement(string elementTagName)
        {
            return new FastCgiElement();
        }
    }
}
