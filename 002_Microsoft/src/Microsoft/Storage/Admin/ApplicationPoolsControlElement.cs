/*
 * Invokes the element's FlushTokenCache configuration method by name, creating and executing a new
 * method instance on every call.
 */
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class ApplicationPoolsControlElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public void FlushTokenCache()
        {
            this.Methods["FlushTokenCache"].CreateInstance().Execute();
        }
    }
}
