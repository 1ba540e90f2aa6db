/*
 * Holds default document entries keyed by their file field. The indexer finds an entry by a
 * case-insensitive scan, and Add creates an entry for a file and appends it.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.DefaultDocument
{
    internal sealed class DefaultDocumentCollection : ConfigurationElementCollectionBase<DefaultDocumentElement>
    {
        public DefaultDocumentElement this[string name]
        {
            get
            {
                foreach (DefaultDocumentElement element in this)
                {
                    // Compares the element's file field with name ignoring case, so "Default.htm"
                    // matches "default.htm".
                    if (string.Compare(element.file, name, true) == 0)
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        public DefaultDocumentElement Add(string file)
        {
            DefaultDocumentElement documentElement = base.CreateElement();
            documentElement.file = file;
            // The result of base.Add is ignored; the method returns the element it created and set
            // up itself.
            base.Add(documentElement);
            return documentElement;
        }

        protected override DefaultDocumentElement CreateNewElement(string elementTagName)
        {
            return new DefaultDocumentElement();
        }
    }
}
