/*
 * Holds FTP authorization entries, and its Add builds one entry from an access type, users, roles
 * and permissions before appending it.
 */
using Microsoft.Win32;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Authorization
{
    internal sealed class FtpAuthorizationCollection : ConfigurationElementCollectionBase<FtpAuthorizationElement>
    {
        /// <summary>
        /// All four attributes are set on the new element before base.Add, so the element is
        /// complete when it is appended.
        /// </summary>
        public FtpAuthorizationElement Add(FtpAccessType type, string users, string roles, FtpPermissions permissions)
        {
            FtpAuthorizationElement element = base.CreateElement();
            element.AccessType = type;
            element.Users = users;
            element.Roles = roles;
            element.Permissions = permissions;
            return base.Add(element);
        }

        protected override FtpAuthorizationElement CreateNewElement(string elementTagName)
        {
            return new FtpAuthorizationElement();
        }
    }
}
