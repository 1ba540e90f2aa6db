/*
 * Reads, writes or deletes the maxConnections attribute of an FTP connections element.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpConnectionsElement :Microsoft.Web.Administration.ConfigurationElement
    {
        /// <summary>
        /// The value is first unboxed as Int64, because unboxing straight to UInt32 would throw,
        /// and is then narrowed.
        /// </summary>
        public UInt32 MaxConnections { get { return (UInt32)(long)this.GetAttributeValue("maxConnections"); } set {this.SetAttributeValue("maxConnections", value);}}
        public void RemoveMaxConnectionsAttribute()
        {
            this.GetAttribute("maxConnections").Delete();
        }
    }
}
