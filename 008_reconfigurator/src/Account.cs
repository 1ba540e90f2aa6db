using System;
using psaobsolete;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace reconfigurator
{
    /// <summary>
    /// Extends the base account with local group membership and password policy lookups; the
    /// well-known subclasses below only choose which base constructor runs.
    /// </summary>
    public class Account : psaobsolete.Account
    {
        public const int ERROR_MEMBER_IN_ALIAS = 1378;
        public const int NERR_GroupNotFound = 2220;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Boolean ConvertStringSidToSid(String stringSid, out IntPtr sid);
        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 NetLocalGroupAddMembers(String servername, String groupname, UInt32 level, ref LOCALGROUP_MEMBERS_INFO_3 buf, UInt32 totalentries);
        [DllImport("netapi32.dll")]
        internal static extern void NetApiBufferFree(IntPtr bufptr);

        struct LOCALGROUP_MEMBERS_INFO_3
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lgrmi3_domainandname;
        }

        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 NetUserModalsGet(String servername, UInt32 level, ref IntPtr buf);

        struct USER_MODALS_INFO_0
        {
            public UInt32 usrmod0_min_passwd_len;
            public UInt32 usrmod0_max_passwd_age;
            public UInt32 usrmod0_min_passwd_age;
            public UInt32 usrmod0_force_logoff;
            public UInt32 usrmod0_password_hist_len;
        }

        /// <summary>
        /// Reads the local machine's minimum password length policy (null server name means this
        /// computer); a nonzero NetApi status is thrown as a Win32Exception.
        /// </summary>
        public static uint MinPasswordLength
        {
            get
            {
                IntPtr bufRef = IntPtr.Zero;
                int error = NetUserModalsGet(null, 0, ref bufRef);
                if (0 != error) throw new Win32Exception(error);
                // The structure is copied out of the buffer that NetUserModalsGet allocates, and
                // that buffer is never passed to NetApiBufferFree here.
                Object buf = Marshal.PtrToStructure(bufRef, typeof(USER_MODALS_INFO_0));
                USER_MODALS_INFO_0 data = (USER_MODALS_INFO_0)buf;
                return data.usrmod0_min_passwd_len;
            }
        }

        /// <summary>
        /// Idempotent add: if the user is already a member (1378), that is not an error, so
        /// repeated calls during role reconfiguration succeed.
        /// </summary>
        public static void AddUserToGroup(string group, string user)
        {
            // In some situations we are called multiple times (security role reconfiguration)
            LOCALGROUP_MEMBERS_INFO_3 localgroup_members_info_3 = new LOCALGROUP_MEMBERS_INFO_3();
            localgroup_members_info_3.lgrmi3_domainandname = user;
            const UInt32 level3 = 3;
            int code = NetLocalGroupAddMembers(null, group, level3, ref localgroup_members_info_3, 1);
            // A missing group (2220) is also ignored, so the call does nothing when the group does
            // not exist; any other nonzero status throws.
            if (0 != code && ERROR_MEMBER_IN_ALIAS != code && NERR_GroupNotFound != code)
            {
                throw new Win32Exception(code);
            }

        }

        private Account()
        {
        }

		/// <summary>
		/// create a specifed well-known account
		/// </summary>
		/// <param name="type">type of account</param>
		public Account(Wellknown type)
            : base(type)
		{
		}

		/// <summary>
		/// create an account using name
		/// </summary>
		/// <param name="identifier">default local group name </param>
		public Account(string identifier) : this(identifier, true)
		{
		}
        /// <summary>
		/// create an account using name or SID
		/// </summary>
        /// <param name="identifier"> account name or SID </param>
        /// <param name="name"> true, identifier is account name; false, identifier is account SID</param>
        public Account(string identifier, bool name) :  base(identifier, name)
		{
        }

        /// <summary>
        /// Exposes the base class SID pointer so the LSA calls can pass it as the account SID.
        /// </summary>
        public IntPtr PtrSID
        {
            get
            {
                return this.SID;
            }
        }
	}

	/// <summary>
	/// class for the localsystem account
	/// </summary>
    public class SystemAccount : Account
	{
		public SystemAccount():base(Account.Wellknown.LocalSystem)
		{
		}
	}



	/// <summary>
	/// class for the local administrators account
	/// </summary>
    public class AdminsAccount : Account
	{
        public AdminsAccount()
            : base(Account.Wellknown.Admins)
		{
		}
	}



	/// <summary>
	/// class for the local administrator account
	/// </summary>
    public class AdminAccount : Account
	{
        public AdminAccount()
            : base(Account.Wellknown.Admin)
		{
		}
	}



	/// <summary>
	/// class for the local users account
	/// </summary>
    public class UsersAccount : Account
    {
        public UsersAccount()
            : base(Account.Wellknown.Users)
        {
        }
    }

    /// <summary>
	/// class for the everyone account
	/// </summary>
    public class EveryoneAccount : Account
    {
        public EveryoneAccount()
            : base(Account.Wellknown.Everyone)
        {
        }
    }

    public class NetworkServiceAccount : Account
    {
        public NetworkServiceAccount()
            : base(Account.Wellknown.NetworkService)
        {
        }
    }


}
