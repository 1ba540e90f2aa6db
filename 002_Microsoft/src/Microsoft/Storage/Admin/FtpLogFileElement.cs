/*
 * Exposes the FTP log directory and the extended log field flags as typed properties over the
 * element's attributes.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpLogFileElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Directory { get { return (System.String)this.GetAttributeValue("directory"); } set {this.SetAttributeValue("directory", value);}}
        /// <summary>
        /// The flags are unboxed straight to LogExtFileFlagsType when read.
        /// </summary>
        public LogExtFileFlagsType LogExtFileFlags { get { return (LogExtFileFlagsType)this.GetAttributeValue("logExtFileFlags"); } set {this.SetAttributeValue("logExtFileFlags", value);}}
    }
}
