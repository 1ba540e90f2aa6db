using System;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;
using System.Runtime.InteropServices;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a MIME map element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the MIME map schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class MimeTypeElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the fileExtension attribute
        /// from the underlying configuration system.
        /// </summary>
        public string fileExtension
        {
            get { return (string)this["fileExtension"]; } set { this["fileExtension"] = value; }
        }

        /// <summary>
        /// Gets or sets the mimeType attribute
        /// from the underlying configuration system.
        /// </summary>
        public string mimeType
        {
            get { return (string)this["mimeType"]; } set { this["mimeType"] = value; }
        }

        /// <summary>
        /// Check for duplicated MimeMap
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isEqualTo(MimeTypeElement other)
        {
            // other must not be null, since its fields are read directly.
            string otherFileExtension = other.fileExtension;
            // Extension and MIME type both compare ignoring case, so ".HTM" with "Text/HTML"
            // matches ".htm" with "text/html"; two nulls also compare equal.
            if (String.Compare(fileExtension, otherFileExtension, true) == 0)
            {
                string otherMimeType = other.mimeType;
                if (String.Compare(mimeType, otherMimeType, true) == 0)
                {
                    return true;
                }
            }

            // The same extension with a different MIME type is not treated as a duplicate.
            return false;
        }
    }
}
