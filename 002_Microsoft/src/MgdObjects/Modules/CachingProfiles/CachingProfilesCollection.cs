/*
 * Holds caching profiles keyed by file extension. Lookup is a case-insensitive scan, and Add
 * creates, tags and appends a profile.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.CachingProfiles
{
    internal sealed class CachingProfilesCollection : ConfigurationElementCollectionBase<CachingProfileElement>
    {
        /// <summary>
        /// Returns the first profile whose Extension equals ext ignoring case, for example ".ASPX"
        /// matching ".aspx", or null when none matches.
        /// </summary>
        public CachingProfileElement this[string ext]
        {
            get
            {
                foreach (CachingProfileElement element in this)
                {
                    if (string.Compare(element.Extension, ext, true) == 0)
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Sets Extension before appending; no existing profile is looked up first.
        /// </summary>
        public CachingProfileElement Add(string ext)
        {
            CachingProfileElement element = base.CreateElement();
            element.Extension = ext;
            return base.Add(element);
        }

        protected override CachingProfileElement CreateNewElement(string elementTagName)
        {
            return new CachingProfileElement();
        }
    }
}
