/*
 * Flushes the FTP credentials cache by creating and executing the element's Flush configuration
 * method on every call.
 */
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class FtpCredentialsCacheElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public void Flush()
        {
            this.Methods["Flush"].CreateInstance().Execute();
        }
    }
}
