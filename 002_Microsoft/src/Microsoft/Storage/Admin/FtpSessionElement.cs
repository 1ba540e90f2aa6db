/*
 * Wraps one FTP session: its byte counters, client address, commands, start times, last error
 * status, session id and user name are attributes read and written through the element. Terminate
 * invokes the element's Terminate configuration method.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpSessionElement :Microsoft.Web.Administration.ConfigurationElement
    {
        /// <summary>
        /// These are unboxing casts: the byte counts must be stored as Int64, and lastErrorStatus
        /// too (a uint comes as Int64), or the read throws.
        /// </summary>
        public System.Int64 bytesReceived { get { return (System.Int64)this.GetAttributeValue("bytesReceived"); } set {this.SetAttributeValue("bytesReceived", value);}}
        public System.Int64 bytesSent { get { return (System.Int64)this.GetAttributeValue("bytesSent"); } set {this.SetAttributeValue("bytesSent", value);}}
        public System.String clientIp { get { return (System.String)this.GetAttributeValue("clientIp"); } set {this.SetAttributeValue("clientIp", value);}}
        /// <summary>
        /// Start times are kept as strings, so no date parsing or format check happens here.
        /// </summary>
        public System.String commandStartTime { get { return (System.String)this.GetAttributeValue("commandStartTime"); } set {this.SetAttributeValue("commandStartTime", value);}}
        public System.String currentCommand { get { return (System.String)this.GetAttributeValue("currentCommand"); } set {this.SetAttributeValue("currentCommand", value);}}
        /// <summary>
        /// This cast has two steps: it unboxes the Int64 and then narrows it to UInt32. In an
        /// unchecked build, a stored 4294967297 reads back as 1.
        /// </summary>
        public UInt32 lastErrorStatus { get { return (UInt32)(long)this.GetAttributeValue("lastErrorStatus"); } set {this.SetAttributeValue("lastErrorStatus", value);}}
        public System.String previousCommand { get { return (System.String)this.GetAttributeValue("previousCommand"); } set {this.SetAttributeValue("previousCommand", value);}}
        public System.String sessionId { get { return (System.String)this.GetAttributeValue("sessionId"); } set {this.SetAttributeValue("sessionId", value);}}
        public System.String sessionStartTime { get { return (System.String)this.GetAttributeValue("sessionStartTime"); } set {this.SetAttributeValue("sessionStartTime", value);}}
        public System.String userName { get { return (System.String)this.GetAttributeValue("userName"); } set {this.SetAttributeValue("userName", value);}}
        /// <summary>
        /// Creates a new instance of the Terminate method on each call and executes it without
        /// setting any input.
        /// </summary>
        public void Terminate()
        {
            this.Methods["Terminate"].CreateInstance().Execute();
        }
    }
}
