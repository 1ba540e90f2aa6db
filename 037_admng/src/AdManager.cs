/*
 * Manages Active Directory user and group accounts through
 * System.DirectoryServices.AccountManagement, plus a COM dispatch interface for the Remote Desktop
 * logon permission. An AdManager keeps the domain name and admin credentials given at
 * construction. Each operation opens its own PrincipalContext for the domain's CN=Users container,
 * looks the target up by sAMAccountName, changes and saves it, then disposes everything. Creation
 * returns quietly if the name already exists and removal returns quietly if it is absent; the
 * other operations throw when the target is missing. Every failure is rethrown as a plain
 * Exception naming the method and its arguments, with passwords shown as ***.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace admng
{
    /// <summary>
    /// Holds no open connection between calls, so each method builds and disposes its own context
    /// from the three stored strings.
    /// </summary>
    public class AdManager
    {
        /// <summary>
        /// DNS domain name such as corp.local; it is used to bind the context, to build the
        /// container path and as the suffix of a renamed user's userPrincipalName.
        /// </summary>
        private string Domain;
        private string Login;
        private string Password;

        /// <summary>
        /// Turns a dotted DNS name into a distinguished-name suffix, e.g. "corp.example.com" gives
        /// "DC=corp,DC=example,DC=com". Empty or blank labels are skipped, so "corp..local" gives
        /// "DC=corp,DC=local" and an empty domain gives "". A label is only trimmed for that test
        /// and is appended as typed, so " corp" becomes "DC= corp".
        /// </summary>
        public static string DomainToDC(string domain)
        {
            string dc = "";
            string[] domainParts = domain.Split('.');
            foreach (string part in domainParts)
            {
                if (part.Trim().Length > 0)
                {
                    // The comma goes in front of every label after the first, so the result never
                    // starts or ends with a separator.
                    if (dc.Length > 0)
                        dc += ",";
                    dc += "DC=" + part;
                }
            }
            return dc;
        }

        /// <summary>
        /// Builds a distinguished name from an optional CN, an optional single OU and the domain,
        /// e.g. ("corp.local", "Users", null) gives "CN=Users,DC=corp,DC=local" and ("corp.local",
        /// null, "Sales") gives "OU=Sales,DC=corp,DC=local". A null or empty part is left out along
        /// with its trailing comma.
        /// </summary>
        public static string GetDirectoryEntryPath(string domain, string commonName, string organizationUnit)
        {
            string cn = !string.IsNullOrEmpty(commonName) ? "CN=" + commonName + "," : "";
            string ou = !string.IsNullOrEmpty(organizationUnit) ? "OU=" + organizationUnit + "," : "";
            return string.Format("{0}{1}{2}", cn, ou, DomainToDC(domain));
        }

        /// <summary>
        /// Binds with the stored login and password to the container CN=Users,&lt;domain DCs&gt;;
        /// new accounts and groups created through this context are placed in that container.
        /// </summary>
        private PrincipalContext GetPrincipalContext()
        {
            return new PrincipalContext(ContextType.Domain, Domain, GetDirectoryEntryPath(Domain, "Users", null), Login, Password);
        }

        public AdManager(string domain, string login, string password)
        {
            Domain = domain;
            Login = login;
            Password = password;
        }

        /// <summary>
        /// Creates an enabled user with the given password. If the sAMAccountName already exists
        /// the method returns without touching that account, so repeat calls leave existing
        /// accounts unchanged. Empty comment, home directory and full name are left unset; null
        /// strings fail on .Length and surface as the wrapped exception.
        /// </summary>
        public void AddUser(string userName, string userPassword, string userComment, string userHomedir, bool bUserCannotChangePassword, string fullName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    // The found principal is only needed for the existence test, so it is disposed
                    // before the new user is created on the same context.
                    using (UserPrincipal foundUser = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (foundUser != null)
                            return;
                    }

                    // The final true creates the account enabled; the password must satisfy the
                    // domain policy or Save fails.
                    using (UserPrincipal user = new UserPrincipal(context, userName, userPassword, true))
                    {
                        if (userComment.Length > 0)
                            user.Description = userComment;
                        if (fullName.Length > 0)
                            user.DisplayName = fullName;
                        if (userHomedir.Length > 0)
                            user.HomeDirectory = userHomedir;
                        user.UserCannotChangePassword = bUserCannotChangePassword;

                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps the original exception text into the message; the password is replaced by
                // *** so it does not reach the log.
                throw new Exception("AddUser(" + userName + ", ***, " + userComment + ", " + userHomedir + ", " + bUserCannotChangePassword.ToString() + ", " + fullName + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// Sets the Remote Desktop "allow logon" permission by going below the principal API: the
        /// principal's DirectoryEntry exposes its ADSI object, which is cast to the IADsTSUserEx
        /// dispatch interface and written as 1 (allow) or 0 (deny).
        /// </summary>
        public void allowUserRDPLogon(string userName, bool allow)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");

                        DirectoryEntry de = (DirectoryEntry)user.GetUnderlyingObject();

                        // The cast goes through IDispatch, so it works only when the native ADSI
                        // object answers the AllowLogon dispatch id.
                        TSUSEREXLib.IADsTSUserEx tsUser = (TSUSEREXLib.IADsTSUserEx)de.NativeObject;

                        tsUser.AllowLogon = (allow ? 1 : 0);

                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("allowUserRDPLogon(" + userName + ", " + allow.ToString() + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns the AllowLogon value read through IADsTSUserEx, 1 or 0 as written by
        /// allowUserRDPLogon.
        /// </summary>
        public int getUserRDPLogon(string userName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");

                        DirectoryEntry de = (DirectoryEntry)user.GetUnderlyingObject();

                        TSUSEREXLib.IADsTSUserEx tsUser = (TSUSEREXLib.IADsTSUserEx)de.NativeObject;

                        try
                        {
                            return tsUser.AllowLogon;
                        }
                        catch (COMException ex)
                        {
                            // A COMException with exactly this HResult is reported as 1, the same
                            // as an explicit allow; any other COM error is rethrown and then
                            // wrapped by the outer catch.
                            if (ex.HResult == -2147463155)
                                return 1;
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("getUserRDPLogon(" + userName + "): " + ex.ToString());
            }
        }

        public void RenameUser(string oldUserName, string newUserName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, oldUserName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        using (DirectoryEntry de = (DirectoryEntry)user.GetUnderlyingObject())
                        {
                            de.InvokeSet("uid", newUserName);
                            de.InvokeSet("sAMAccountName", newUserName);
                            de.InvokeSet("userPrincipalName", string.Format("{0}@{1}", newUserName, Domain));
                            // Attribute changes are committed before Rename, so the rename step
                            // runs as a separate directory operation on an entry with no pending
                            // attribute writes.
                            de.CommitChanges();
                            // Only the CN changes; the object stays in its current container.
                            de.Rename("CN=" + newUserName);
                            de.CommitChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("RenameUser(" + oldUserName + ", " + newUserName + "): " + ex.ToString());
            }
        }

        public void EnableUser(string userName, bool enable)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        user.Enabled = enable;
                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("EnableUser(" + userName + ", " + enable.ToString() + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// Deleting a user that does not exist is not an error; the call simply does nothing.
        /// </summary>
        public void RemoveUser(string userName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user != null)
                            user.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("RemoveUser(" + userName + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// The value is stored as given, including an empty string.
        /// </summary>
        public void SetUserHome(string userName, string userHomedir)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        user.HomeDirectory = userHomedir;
                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SetUserHome(" + userName + ", " + userHomedir + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// SetPassword is applied to the found account and then saved on it.
        /// </summary>
        public void SetUserPassword(string userName, string userPassword)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        user.SetPassword(userPassword);
                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SetUserPassword(" + userName + ", ***): " + ex.ToString());
            }
        }

        public void SetUserFullname(string userName, string userFullname)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        user.DisplayName = userFullname;
                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SetUserFullname(" + userName + ", " + userFullname + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// An empty comment is turned into null so the description attribute is cleared instead of
        /// being set to an empty string.
        /// </summary>
        public void SetUserComment(string userName, string userComment)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        user.Description = userComment.Length == 0 ? null : userComment;
                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SetUserComment(" + userName + ", " + userComment + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// Only ever turns the flag on; clearing it is possible only through AddUser's
        /// bUserCannotChangePassword argument.
        /// </summary>
        public void SetUserFlagCannotChangePassword(string userName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        user.UserCannotChangePassword = true;
                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SetUserFlagCannotChangePassword(" + userName + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// Only ever turns the flag on; no method here turns it off.
        /// </summary>
        public void SetUserFlagPasswordNeverExpires(string userName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                    {
                        if (user == null)
                            throw new ApplicationException("User not found.");
                        user.PasswordNeverExpires = true;
                        user.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SetUserFlagPasswordNeverExpires(" + userName + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// Creates a group in the CN=Users container with the library's default group settings; an
        /// existing group of that name makes the call a no-op and its description is not updated.
        /// </summary>
        public void AddGroup(string groupName, string groupComment)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (GroupPrincipal foundGroup = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, groupName))
                    {
                        if (foundGroup != null)
                            return;
                    }

                    using (GroupPrincipal group = new GroupPrincipal(context, groupName))
                    {
                        if (groupComment.Length > 0)
                            group.Description = groupComment;

                        group.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("AddGroup(" + groupName + ", " + groupComment + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// Same two-step rename as RenameUser, but only sAMAccountName and the CN are changed.
        /// </summary>
        public void RenameGroup(string oldGroupName, string newGroupName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (GroupPrincipal foundGroup = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, oldGroupName))
                    {
                        if (foundGroup == null)
                            throw new ApplicationException("Group not found.");

                        using (DirectoryEntry de = (DirectoryEntry)foundGroup.GetUnderlyingObject())
                        {
                            de.InvokeSet("sAMAccountName", newGroupName);
                            de.CommitChanges();
                            de.Rename("CN=" + newGroupName);
                            de.CommitChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("RenameGroup(" + oldGroupName + ", " + newGroupName + "): " + ex.ToString());
            }
        }

        public void RemoveGroup(string groupName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (GroupPrincipal foundGroup = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, groupName))
                    {
                        if (foundGroup != null)
                            foundGroup.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("RemoveGroup(" + groupName + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// The member is looked up by sAMAccountName in the same context; the membership test keeps
        /// a repeat call from adding a duplicate and skips the save when nothing changed.
        /// </summary>
        public void AddGroupMember(string groupName, string userName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (GroupPrincipal group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, groupName))
                    {
                        if (group == null)
                            throw new ApplicationException("Group not found.");
                        if (!group.Members.Contains(context, IdentityType.SamAccountName, userName))
                        {
                            group.Members.Add(context, IdentityType.SamAccountName, userName);
                            group.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("AddGroupMember(" + groupName + ", " + userName + "): " + ex.ToString());
            }
        }

        /// <summary>
        /// The result of Remove is not checked and the group is saved either way, so removing a
        /// non-member does not add an error of its own.
        /// </summary>
        public void RemoveGroupMember(string groupName, string userName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext())
                {
                    using (GroupPrincipal group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, groupName))
                    {
                        if (group == null)
                            throw new ApplicationException("Group not found.");
                        group.Members.Remove(context, IdentityType.SamAccountName, userName);
                        group.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("RemoveGroupMember(" + groupName + ", " + userName + "): " + ex.ToString());
            }
        }
    }
}

namespace TSUSEREXLib
{
    /// <summary>
    /// Dispatch-only COM interface used to reach the Remote Desktop user settings of an ADSI user
    /// object; TypeIdentifier marks it as an embedded interop type matched by its GUID.
    /// </summary>
    [ComImport]
    [Guid("C4930E79-2989-4462-8A60-2FCF2F2955EF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IADsTSUserEx
    {
        /// <summary>
        /// The only member declared; reads and writes go through IDispatch with dispatch id 4 on
        /// both accessors, and the runtime supplies the accessor bodies.
        /// </summary>
        [DispId(4)]
        int AllowLogon
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(4)]
            [param: In]
            set;
        }
    }

}
