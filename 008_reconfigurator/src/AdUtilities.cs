/*
 * Manages local Windows accounts and groups through the WinNT directory provider, and grants or
 * revokes LSA user rights. trustee holds a name and a container path, which defaults to the local
 * computer, and finds its directory entry by that name plus the type string each subclass returns
 * ("User" or "Group"). ADUser and ADGroup build on it to create entries, set passwords and manage
 * group membership. Privilege calls on a trustee first check that it exists, then pass its name to
 * LsaUtility.SetRight. SetRight opens the local LSA policy, resolves the name to a SID through
 * Account, adds or removes one right (or all of them), frees the string buffer and closes the
 * policy handle.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace reconfigurator
{
    /// <summary>
    /// Static helper around the LSA policy API; its only entry point is SetRight, and every native
    /// status it gets is converted to a Win32 code before being checked.
    /// </summary>
    public class LsaUtility
    {
        // Using (inaccessible) sample from MSDN instead
        // https://learn.microsoft.com/en-us/troubleshoot/windows-server/identity/how-to-grant-logon-as-a-service-right

        /// <summary>
        /// Values used internally by API LsaOpenPolicy ()
        /// </summary>
        enum LSA_AccessPolicy : long
        {
            /// <summary>
            /// Single-bit flags; SetRight ORs them together into the DesiredAccess mask for
            /// LsaOpenPolicy.
            /// </summary>
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        /// <summary>
        /// Values used internally by API LsaOpenPolicy ()
        /// </summary>
        struct LSA_OBJECT_ATTRIBUTES
        {         // Object attributes
            public int Length;                   // Length of this structure
            public IntPtr RootDirectory;        // normally = NULL.
            public LSA_UNICODE_STRING ObjectName; // normally = NULL.
            public uint Attributes;              // Attribute flags
            public IntPtr SecurityDescriptor;    // Points to a SECURITY_DESCRIPTOR structure
            public IntPtr SecurityQualityOfService; // ? not used.
        }

        /// <summary>
        /// Values used internally by API LsaOpenPolicy ()
        /// </summary>
        struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Both lengths are in bytes, not characters, and they do not count a terminating null.
            /// </summary>
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// BOOLEAN-returning method gives: "Library call failed; consider marking the defining class with suppressUnmanagedCodeSecurity."
        /// Replaced the methods below with versions that returned UINT instead
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(
          ref LSA_UNICODE_STRING SystemName,
          ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int DesiredAccess,
          out IntPtr PolicyHandle);

        /// <summary>
        /// Returns an NTSTATUS rather than a Win32 code, so SetRight passes the result through
        /// LsaNtStatusToWinError before testing it.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaAddAccountRights(
          IntPtr PolicyHandle, IntPtr AccountSid,
          LSA_UNICODE_STRING[] UserRights, long CountOfRights);

        /// <summary>
        /// A nonzero bAll removes every right the account holds and ignores UserRights; SetRight
        /// passes 1 only when privilegeName is null.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaRemoveAccountRights(
          IntPtr PolicyHandle,
          IntPtr AccountSid,
          int bAll,
          LSA_UNICODE_STRING[] UserRights,
          long CountOfRights
          );

        [DllImport("advapi32")]
        public static extern void FreeSid(IntPtr pSid);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr ObjectHandle);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        [DllImport("advapi32.dll")]
        private static extern uint LsaNtStatusToWinError(UInt32 status);

        /// <summary>
        /// Logon-right names that callers can pass to SetRight or trustee.AddPrivilege as the
        /// privilege string.
        /// </summary>
        public const string SE_INTERACTIVE_LOGON_NAME = "SeInteractiveLogonRight";
        public const string SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";
        public const string SE_BATCH_LOGON_NAME = "SeBatchLogonRight";

        /// <summary>
        /// Adds privilegeName to accountName when bEnable is true, and removes it otherwise; a null
        /// privilegeName with bEnable false removes all rights. The account name is resolved to a
        /// SID by constructing an Account, so an unknown name fails there, after the policy is
        /// already open.
        /// </summary>
        public static void SetRight(string accountName, string privilegeName, bool bEnable)
        {
            uint winErrorCode = 0;
            // Left zeroed, with no buffer, as the SystemName argument.
            LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();
            // ORs all thirteen flags, 0x1 through 0x1000, which gives 0x1FFF (8191).
            const int accessMask = (int)(
                        LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
                        LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
                        LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
                        LSA_AccessPolicy.POLICY_CREATE_SECRET |
                        LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
                        LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
                        LSA_AccessPolicy.POLICY_NOTIFICATION |
                        LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                        LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
                        LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
                        LSA_AccessPolicy.POLICY_TRUST_ADMIN |
                        LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
                        LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION
                        );
            IntPtr hPolicy = IntPtr.Zero;

            LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            objectAttributes.Length = 0;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.Attributes = 0;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;

            // If the open fails, the method throws here, before the try block, so LsaClose is
            // never reached for a handle that was not obtained.
            uint status = LsaOpenPolicy(ref systemName, ref objectAttributes, accessMask, out hPolicy);
            winErrorCode = LsaNtStatusToWinError(status);
            if (winErrorCode != 0)
            {
                throw new Win32Exception((int)winErrorCode);
            }

            try
            {
                LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
                userRights[0] = new LSA_UNICODE_STRING();
                // Null privilegeName gives a zero buffer and zero length, which is only meaningful
                // together with the bAll flag on the remove path.
                userRights[0].Buffer = privilegeName != null ? Marshal.StringToHGlobalUni(privilegeName) : IntPtr.Zero;
                // Length counts UTF-16 bytes; for example "SeServiceLogonRight" has 19 characters,
                // so Length and MaximumLength are both 38.
                userRights[0].Length = (UInt16)((privilegeName != null ? privilegeName.Length : 0) * 2);
                userRights[0].MaximumLength = userRights[0].Length;
                try
                {
                    Account account = new Account(accountName);
                    if (bEnable)
                    {
                        status = LsaAddAccountRights(hPolicy, account.PtrSID, userRights, 1);
                        winErrorCode = LsaNtStatusToWinError(status);
                        if (winErrorCode != 0)
                        {
                            throw new Win32Exception((int)winErrorCode, string.Format("Unable to add rights to \"{0}\".", accountName));
                        }
                    }
                    else
                    {
                        // Null privilegeName turns this into a remove-all call.
                        status = LsaRemoveAccountRights(hPolicy, account.PtrSID, privilegeName == null ? 1 : 0, userRights, 1);
                        winErrorCode = LsaNtStatusToWinError(status);
                        // Clearing the code lets removal be repeated for an account that no longer
                        // holds the right, without throwing.
                        if (winErrorCode == 2) // Account didn't have privilege to remove.
                            winErrorCode = 0;
                        if (winErrorCode != 0)
                        {
                            throw new Win32Exception((int)winErrorCode, string.Format("Unable to remove rights from \"{0}\".", accountName));
                        }
                    }
                }
                finally
                {
                    // The unmanaged string is freed even when the SID lookup or an LSA call
                    // throws; a null privilegeName allocated nothing.
                    if (IntPtr.Zero != userRights[0].Buffer) Marshal.FreeHGlobal(userRights[0].Buffer);
                }
            }
            finally
            {
                // Runs on every path after a successful open, including exceptions from the inner
                // block.
                LsaClose(hPolicy);
            }

        }
    }

    /// <summary>
    /// Base for named directory principals; subclasses supply Type(), which is the schema class
    /// name used both to find and to create the entry under Path.
    /// </summary>
    public abstract class trustee
    {
        private string m_Path;
        private string m_Name;

        public trustee(string name)
            : this(name, null)
        {
        }

        public trustee(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Path
        {
            get
            {
                if (m_Path == null || m_Path == "")
                {
                    m_Path = "WinNT://" + System.Environment.MachineName
                        + ",computer";
                }

                return m_Path;
            }
            set
            {
                m_Path = value;
            }
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        // returns the directory entries corresponding to this trustee
        public DirectoryEntry DirEntry
        {
            get
            {
                // A new DirectoryEntry is created on every read, so each access goes to the
                // directory again.
                DirectoryEntry de = new DirectoryEntry(Path);

                // Find throws a COMException when no child has this name and type; Exists relies
                // on that.
                return de.Children.Find(Name, Type());
            }
        }

        public virtual bool Exists
        {
            get
            {
                try
                {
                    DirectoryEntry de = DirEntry;
                    // A COMException during the lookup, such as the one for a missing entry, makes
                    // the trustee count as absent rather than propagating.
                    return (de.Name != null);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    return false;
                }
            }
        }

        public abstract string Type();

        protected virtual DirectoryEntry Add(string descr)
        {
            DirectoryEntry child;

            // An existing entry is reused, so the description is added to the current entry
            // instead of creating a duplicate.
            if (Exists)
                child = DirEntry;
            else
            {
                DirectoryEntry root = new DirectoryEntry(Path);

                child = root.Children.Add(Name, Type());
            }

            // Changes are not committed here; the ADUser and ADGroup Add overloads call
            // CommitChanges themselves.
            child.Properties["Description"].Add(descr);

            return child;
        }

        public virtual DirectoryEntry Add()
        {
            return Add("");
        }

        public virtual void Remove()
        {
            try
            {
                DirectoryEntry de = new DirectoryEntry(Path);
                //Remove all rights first.
                RemoveAllPrivileges();
                // Rights are stripped first because SetRight resolves Name to a SID, which cannot
                // work once the entry is gone. All exceptions are swallowed, so removing a missing
                // trustee does nothing.
                de.Children.Remove(DirEntry);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Add a privileges to the user account.
        /// Example of valid privilege string "SeInteractiveLogonRight" 
        /// Valid privilege requires "Se" prefix.
        /// </summary>
        /// <param name="priv"></param>
        public void AddPrivilege(string priv)
        {
            // Unlike RemovePrivilege, a missing trustee is an error here as well as an empty
            // privilege name.
            if (!Exists || priv == null || "" == priv)
                throw new Exception(string.Format("Invalid privilege or \"{0}\" is not exists", Name));
            LsaUtility.SetRight(Name, priv, true);
        }


        public void RemovePrivilege(string priv)
        {
            if (!Exists)
                return;
            // A null name must not reach SetRight, where it would mean removing every right;
            // RemoveAllPrivileges is the only caller that passes null.
            if (priv == null || "" == priv)
                throw new Exception("Invalid privilege name");
            LsaUtility.SetRight(Name, priv, false);
        }

        public void RemoveAllPrivileges()
        {
            if (!Exists)
                return;
            LsaUtility.SetRight(Name, null, false);
        }

        /// <summary>
        /// ADS user-flag bits, duplicated as ints; ADS_USER_FLAG_ENUM below holds the full set.
        /// </summary>
        public const int UF_PASSWD_CANT_CHANGE = 0x0040; //64
        public const int UF_NORMAL_ACCOUNT = 0x0200; //512
        public const int UF_DONT_EXPIRE_PASSWD = 0x10000; //65536

        /// <summary>
        /// Each pass hashes 512 random bytes with SHA1, giving 20 bytes. Base64 turns these into 28
        /// characters ending in one '='; after trimming, 27 remain, and the 7-character prefix
        /// brings the total to 34. The prefix puts an uppercase letter, a lowercase letter, a digit
        /// and symbols into every result. The loop ends once the length reaches the local minimum
        /// password length, which Account reads from the system on each check.
        /// </summary>
        public static string RandomPwd
        {
            get
            {
                RNGCryptoServiceProvider rngCsp;
                byte[] buf;
                SHA1 sha1;
                byte[] hash;
                string hashText, pwd;
                do
                {
                    rngCsp = new RNGCryptoServiceProvider();
                    buf = new byte[512];
                    rngCsp.GetBytes(buf);
                    sha1 = SHA1.Create();
                    hash = sha1.ComputeHash(buf);
                    hashText = Convert.ToBase64String(hash);
                    pwd = String.Concat("Aa0$!%^", hashText.TrimEnd('='));
                }
                while (pwd.Length < Account.MinPasswordLength);
                return pwd;
            }
        }

    }

    /// <summary>
    /// Bit flags for the UserFlags property; ADUser.Add(descr, pwd) defaults to NORMAL_ACCOUNT |
    /// DONT_EXPIRE_PASSWD, which is 0x200 | 0x10000 = 0x10200 (66048).
    /// </summary>
    [Flags]
    public enum ADS_USER_FLAG_ENUM
    {
        ADS_UF_SCRIPT = 0X0001,
        ADS_UF_ACCOUNTDISABLE = 0X0002,
        ADS_UF_HOMEDIR_REQUIRED = 0X0008,
        ADS_UF_LOCKOUT = 0X0010,
        ADS_UF_PASSWD_NOTREQD = 0X0020,
        ADS_UF_PASSWD_CANT_CHANGE = 0X0040,
        ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0X0080,
        ADS_UF_TEMP_DUPLICATE_ACCOUNT = 0X0100,
        ADS_UF_NORMAL_ACCOUNT = 0X0200,
        ADS_UF_INTERDOMAIN_TRUST_ACCOUNT = 0X0800,
        ADS_UF_WORKSTATION_TRUST_ACCOUNT = 0X1000,
        ADS_UF_SERVER_TRUST_ACCOUNT = 0X2000,
        ADS_UF_DONT_EXPIRE_PASSWD = 0X10000,
        ADS_UF_MNS_LOGON_ACCOUNT = 0X20000,
        ADS_UF_SMARTCARD_REQUIRED = 0X40000,
        ADS_UF_TRUSTED_FOR_DELEGATION = 0X80000,
        ADS_UF_NOT_DELEGATED = 0X100000,
        ADS_UF_USE_DES_KEY_ONLY = 0X200000,
        ADS_UF_DONT_REQUIRE_PREAUTH = 0X400000,
        ADS_UF_PASSWORD_EXPIRED = 0X800000,
        ADS_UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0X1000000

    }


    public class ADUser : trustee
    {
        public ADUser(string name)
            : base(name)
        {
        }

        public ADUser(string name, string path)
            : base(name, path)
        {
        }

        // Password to be set when Add is invoked
        // Setting this before calling Add means
        // that any subsequent call to Password
        // will return the initial password that was set
        private string m_Pwd;

        /// <summary>
        /// On first read with nothing stored, the getter generates a random password and, if the
        /// user already exists, applies it with SetPassword. Reading Password can therefore reset
        /// an existing account's password. The setter likewise applies the new value at once to an
        /// existing user, and stores it for a later Add.
        /// </summary>
        public string Password
        {
            get
            {
                if (m_Pwd == null || m_Pwd == "")
                {
                    string pwd = RandomPwd;
                    if (Exists) DirEntry.Invoke("SetPassword", new object[] { pwd });
                    m_Pwd = pwd;
                }

                return m_Pwd;
            }
            set
            {
                if (Exists) DirEntry.Invoke("SetPassword", new object[] { value });
                m_Pwd = value;
            }
        }

        public override string Type()
        {
            return "User";
        }

        /// <summary>
        /// Only a missing user is created; for an existing user, the description, flags and
        /// password are all ignored and the current entry is returned. Description, flags and
        /// password are committed together in one CommitChanges. A null pwd leaves the password
        /// unset.
        /// </summary>
        public DirectoryEntry Add(string descr, string pwd, int accountFlags)
        {
            if (!Exists)
            {
                DirectoryEntry child = base.Add(descr);
                child.Properties["UserFlags"].Add(accountFlags);
                if (pwd != null) child.Invoke("SetPassword", new object[] { pwd });
                child.CommitChanges();

                return child;
            }

            return DirEntry;
        }

        public DirectoryEntry Add(string descr, string pwd)
        {
            return Add(descr, pwd, (int)(ADS_USER_FLAG_ENUM.ADS_UF_NORMAL_ACCOUNT | ADS_USER_FLAG_ENUM.ADS_UF_DONT_EXPIRE_PASSWD));
        }

        /// <summary>
        /// Password is evaluated before Add checks Exists, so when no password is stored, an
        /// existing user receives a new random password even though its entry is otherwise returned
        /// unchanged.
        /// </summary>
        public DirectoryEntry Add(string descr, int accountFlags)
        {
            return Add(descr, Password, accountFlags);
        }

        public DirectoryEntry Add(string descr)
        {
            return Add(descr, Password);
        }

    }

    public class ADGroup : trustee
    {
        public ADGroup(string n)
            : base(n)
        {
        }

        public ADGroup(string n, string p)
            : base(n, p)
        {
        }

        public override string Type()
        {
            return "Group";
        }

        /// <summary>
        /// Both the group and the member are looked up in the group's own container, so the member
        /// must live under the same Path. Find throws if either one is missing. The IsMember check
        /// makes repeated calls harmless.
        /// </summary>
        public virtual void AddUser(trustee t)
        {
            DirectoryEntry root = new DirectoryEntry(Path);
            DirectoryEntry group = root.Children.Find(Name, Type());
            DirectoryEntry usr = root.Children.Find(t.Name, t.Type());

            if (group.Name != null && usr.Name != null)
            {
                bool isMember = (bool)group.Invoke("IsMember",
                    new object[] { usr.Path.ToString() });
                if (!isMember)
                {
                    group.Invoke("Add", new object[] { usr.Path.ToString() });
                }
            }
        }

        /// <summary>
        /// Mirror of AddUser: the member is removed only if it currently belongs to the group, so
        /// removing a non-member does nothing.
        /// </summary>
        public virtual void RemoveUser(trustee t)
        {
            DirectoryEntry root = new DirectoryEntry(Path);
            DirectoryEntry group = root.Children.Find(Name, Type());
            DirectoryEntry usr = root.Children.Find(t.Name, t.Type());

            if (group.Name != null && usr.Name != null)
            {
                bool isMember = (bool)group.Invoke("IsMember",
                    new object[] { usr.Path.ToString() });
                if (isMember)
                {
                    group.Invoke("Remove", new object[] { usr.Path.ToString() });
                }
            }
        }

        /// <summary>
        /// The &amp;&amp; operators short-circuit, so IsMember is invoked only after both entries
        /// have been found.
        /// </summary>
        public virtual bool IsUserMember(trustee t)
        {
            DirectoryEntry root = new DirectoryEntry(Path);
            DirectoryEntry group = root.Children.Find(Name, Type());
            DirectoryEntry usr = root.Children.Find(t.Name, t.Type());

            return group.Name != null && usr.Name != null &&
                (bool)group.Invoke("IsMember", new object[] { usr.Path.ToString() });
        }

        /// <summary>
        /// Only a missing group is created and committed; an existing group keeps its description.
        /// Either way, the entry is looked up again and returned.
        /// </summary>
        public DirectoryEntry Add(string descr)
        {
            if (!Exists)
            {
                DirectoryEntry child = base.Add(descr);
                child.CommitChanges();
            }

            return DirEntry;
        }

    }
}
