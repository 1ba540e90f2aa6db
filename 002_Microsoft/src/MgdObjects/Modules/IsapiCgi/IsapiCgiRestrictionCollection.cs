/*
 * Holds ISAPI and CGI restriction entries keyed by Path. Lookup is a case-insensitive scan, and
 * Add creates an entry for a path and appends it.
 */
using System.IO;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.IsapiCgi
{
    internal sealed class IsapiCgiRestrictionCollection : ConfigurationElementCollectionBase<IsapiCgiRestrictionElement>
    {
        /// <summary>
        /// Returns the first entry whose Path equals name ignoring case, for example "C:\App\x.dll"
        /// matching "c:\app\x.dll", or null when none matches.
        /// </summary>
        public IsapiCgiRestrictionElement this[string name]
        {
            get
            {
                foreach (IsapiCgiRestrictionElement element in this)
                {
                    if (string.Compare(element.Path, name, true) == 0)
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Sets Path before appending; no existing entry is checked first.
        /// </summary>
        public IsapiCgiRestrictionElement Add(string path)
        {
            IsapiCgiRestrictionElement element = base.CreateElement();
            element.Path = path;
            return base.Add(element);
        }

        protected override IsapiCgiRestrictionElement CreateNewElement(string elementTagName)
        {
            return new IsapiCgiRestrictionElement();
        }
    }
}
