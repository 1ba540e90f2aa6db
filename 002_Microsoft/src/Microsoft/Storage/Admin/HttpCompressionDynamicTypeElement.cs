/*
 * One dynamic compression entry: a MIME type and whether it is enabled, read and written straight
 * through the element's attributes.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class HttpCompressionDynamicTypeElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String MimeType { get { return (System.String)this.GetAttributeValue("mimeType"); } set {this.SetAttributeValue("mimeType", value);}}
        /// <summary>
        /// Reading throws if the attribute holds anything but a boxed Boolean.
        /// </summary>
        public Boolean Enabled { get { return (Boolean)this.GetAttributeValue("enabled"); } set {this.SetAttributeValue("enabled", value);}}
    }
}
