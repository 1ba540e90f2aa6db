/*
 * Holds custom HTTP error entries identified by status and sub-status code. Get matches both codes
 * exactly, and Add creates an entry for a code pair and a path.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.HttpErrors
{
    internal sealed class HttpErrorCollection : ConfigurationElementCollectionBase<HttpErrorElement>
    {
        /// <summary>
        /// Returns the first element whose statusCode and subStatusCode both equal the arguments,
        /// for example 404 and 2, or null when none matches.
        /// </summary>
        public HttpErrorElement Get(long statusCode, int subStatusCode)
        {
            foreach (HttpErrorElement element in this)
            {
                if ((element.statusCode == statusCode) && (element.subStatusCode == subStatusCode))
                {
                    return element;
                }
            }
            return null;
        }

        public HttpErrorElement Add(long statusCode, int subStatusCode, string path)
        {
            HttpErrorElement element = base.CreateElement();
            element.statusCode = statusCode;
            // -1 means no sub-status was given, so the attribute is left at its default instead of
            // being set; for example Add(404, -1, path) only sets statusCode and path.
            if (subStatusCode != -1)
            {
                element.subStatusCode = subStatusCode;
            }
            element.path = path;
            return base.Add(element);
        }

        protected override HttpErrorElement CreateNewElement(string elementTagName)
        {
            return new HttpErrorElement();
        }
    }
}
