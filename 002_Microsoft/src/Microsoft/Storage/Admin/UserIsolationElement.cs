/*
 * Reads and writes the user isolation mode as an enum, unboxing the stored attribute value
 * directly on read.
 */
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class UserIsolationElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public UserIsolationMode Mode { get { return (UserIsolationMode)this.GetAttributeValue("mode"); } set {this.SetAttributeValue("mode", value);}}
    }
}
