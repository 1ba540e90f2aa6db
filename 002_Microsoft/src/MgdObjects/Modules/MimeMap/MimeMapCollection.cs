/*
 * Holds MIME type mappings from file extension to MIME type. Add appends one mapping, and
 * getAsDictionary copies the collection into a dictionary keyed by lowercased extension for
 * repeated lookups.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.MimeMap
{
    internal sealed class MimeMapCollection : ConfigurationElementCollectionBase<MimeTypeElement>
    {
        /// <summary>
        /// Both the extension and the MIME type are set before base.Add appends the mapping.
        /// </summary>
        public MimeTypeElement Add(string fileExtension, string mimeType)
        {
            MimeTypeElement element = base.CreateElement();
            element.fileExtension = fileExtension;
            element.mimeType = mimeType;
            return base.Add(element);
        }

        /// <summary>
        /// Builds a new dictionary on every call; changes made to the collection afterwards are not
        /// reflected in it.
        /// </summary>
        public Dictionary<string, MimeTypeElement> getAsDictionary()
        {
            Dictionary<string, MimeTypeElement> dictionary = new Dictionary<string, MimeTypeElement>();
            foreach (MimeTypeElement element in this)
            {
                // Keys are lowercased, so ".HTM" and ".htm" share the key ".htm" and the later
                // element in collection order overwrites the earlier one. A null fileExtension
                // would throw here.
                dictionary[element.fileExtension.ToLower()] = element;
            }
            return dictionary;
        }

        protected override MimeTypeElement CreateNewElement(string elementTagName)
        {
            return new MimeTypeElement();
        }
    }
}
