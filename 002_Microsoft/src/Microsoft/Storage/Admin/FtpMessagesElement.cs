/*
 * Sets or removes the FTP greeting message. There is no getter, and removal deletes the attribute
 * rather than writing an empty value.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpMessagesElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String GreetingMessage { set {this.SetAttributeValue("greetingMessage", value);}}
        public void RemoveGreetingMessageAttribute()
        {
            this.GetAttribute("greetingMessage").Delete();
        }
    }
}
