/*
 * Manages Windows user accounts through the NetUser functions of Netapi32: deleting, creating,
 * testing whether an account exists, and reading or toggling its disabled flag. Each call first
 * resolves a server from the user name through psa, passing null when that yields nothing. It then
 * compares the returned status with NERR_Success and throws Win32Exception on any other value.
 * Enable and Disable share a read-modify-write path: getInfo copies the level-1 record out of a
 * native buffer, and enable flips UF_ACCOUNTDISABLE and writes the whole record back. When IsUnix
 * is set, the enabled checks go to the unix helpers instead.
 */
using psaobsolete;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Legacy.Advapi32
{
    public static partial class User
    {
        #region Public Methods

        public static void Delete(string userName)
        {
            if (string.IsNullOrEmpty(userName)) { throw new ArgumentException("User name is empty", "userName"); }
            var server = psa.getUserDomainServerName(psa.getUserNameWithoutDomain(userName));
            // A null server name makes NetUserDel act on the local computer. The server is
            // resolved from the name without its domain, but the full userName is passed on.
            uint res = netUserDel((string.IsNullOrEmpty(server)) ? null : server, userName);
            if (NET_API_STATUS.NERR_Success != res) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        }

        // http://support.microsoft.com/kb/922150
        // http://www.codeproject.com/Articles/7650/Managing-NT-User-Accounts-in-C
        public static void Add(string userName, string password, string homeDir, string comment)
        {
            if (string.IsNullOrEmpty(userName)) { throw new ArgumentException("User name is empty", "userName"); }
            USER_INFO_1 userInfo = new USER_INFO_1();
            userInfo.Name = userName;
            userInfo.Password = password;
            userInfo.HomeDir = homeDir;
            userInfo.Comment = comment;
            userInfo.Priv = USER_PRIV.USER_PRIV_USER;
            // New accounts get ordinary user privilege and flags 0x40 | 0x10000 = 0x10040, so the
            // user cannot change the password and it never expires.
            userInfo.Flags = UserFlag.UF_PASSWD_CANT_CHANGE | UserFlag.UF_DONT_EXPIRE_PASSWD;
            int paramErr;
            var server = psa.getUserDomainServerName(psa.getUserNameWithoutDomain(userName));
            uint res = netUserAdd((string.IsNullOrEmpty(server)) ? null : server, UserLevel.USER_INFO_1, ref userInfo, out paramErr);
            // On failure paramErr, the index of the offending USER_INFO_1 field reported by
            // NetUserAdd, becomes the exception message.
            if (NET_API_STATUS.NERR_Success != res) { throw new Win32Exception(Marshal.GetLastWin32Error(), paramErr.ToString()); }
        }

        public static bool Exists(string userName)
        {
            var server = psa.getUserDomainServerName(psa.getUserNameWithoutDomain(userName));
            // Level 10 is asked for only to get a status code; the buffer is freed at once and
            // never read.
            IntPtr BufPtr; uint res = netUserGetInfo((string.IsNullOrEmpty(server)) ? null : server, userName, UserLevel.USER_INFO_10, out BufPtr); netApiBufferFree(BufPtr);
            // NERR_UserNotFound (2100 + 121 = 2221) maps to false; any other status besides
            // success throws.
            switch (res)
            {
                case NET_API_STATUS.NERR_Success: return true;
                case NET_API_STATUS.NERR_UserNotFound: return false;
                default: throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        // http://msdn2.microsoft.com/en-us/library/aa370663.aspx

        public static bool IsEnabled(string userName)
        {
            if (IsUnix) { return unixIsEnabled(userName); }
            // Example: flags 0x10042 AND 0x2 give 0x2, so the account reads as disabled; 0x10040
            // gives 0 and reads as enabled.
            return (getInfo(userName).Flags & UserFlag.UF_ACCOUNTDISABLE) == 0;
        }

        public static void Enable(string userName)
        {
            enable(userName, true);
        }

        public static void Disable(string userName)
        {
            enable(userName, false);
        }

        #endregion Public Methods
        #region Private Methods

        private static USER_INFO_1 getInfo(string userName)
        {
            USER_INFO_1 userInfo = new USER_INFO_1();
            IntPtr BufPtr = IntPtr.Zero;
            try
            {
                // Reads the level-1 record. PtrToStructure copies the strings into managed memory,
                // so the native buffer can be freed in finally, which also runs when the status
                // check throws.
                var server = psa.getUserDomainServerName(psa.getUserNameWithoutDomain(userName));
                uint res = netUserGetInfo((string.IsNullOrEmpty(server)) ? null : server, userName, UserLevel.USER_INFO_1, out BufPtr);
                if (NET_API_STATUS.NERR_Success != res) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
                userInfo = (USER_INFO_1)Marshal.PtrToStructure(BufPtr, typeof(USER_INFO_1));
            }
            finally { netApiBufferFree(BufPtr); }
            return userInfo;
        }

        private static void enable(string userName, bool on)
        {
            if (IsUnix) { unixEnable(userName, on); return; }
            USER_INFO_1 userInfo = getInfo(userName);
            // Only bit 0x2 changes: 0x10042 with on becomes 0x10040, and 0x10040 with off becomes
            // 0x10042. Every other field read by getInfo is written back unchanged.
            if (on) { userInfo.Flags &= ~UserFlag.UF_ACCOUNTDISABLE; } else { userInfo.Flags |= UserFlag.UF_ACCOUNTDISABLE; }
            int paramErr;
            var server = psa.getUserDomainServerName(psa.getUserNameWithoutDomain(userName));
            // Resolves the server the same way getInfo does, so the read and the write reach the
            // same server.
            uint res = netUserSetInfo((string.IsNullOrEmpty(server)) ? null : server, userName, UserLevel.USER_INFO_1, ref userInfo, out paramErr);
            if (NET_API_STATUS.NERR_Success != res) { throw new Win32Exception(Marshal.GetLastWin32Error()); }

        }

        #endregion Private Methods
        #region Private Constants

        /// <summary>
        /// Signed copies of the NERR values held in NET_API_STATUS, built on the same base of 2100.
        /// </summary>
        private class NERR
        {
            private const int Base = 2100;
            public const int Success = 0;
            public const int UserNotFound = Base + 121;
            public const int UserExists = Base + 124;
        }

        /// <summary>
        /// Status codes compared with the uint results of the netUser calls; each NERR code is an
        /// offset from 2100, and ERROR_INVALID_PARAMETER is 87.
        /// </summary>
        static class NET_API_STATUS
        {
            private const uint NERR_Base = 2100;
            public const uint NERR_Success = 0;
            public const uint NERR_UserNotFound = NERR_Base + 121;
            public const uint NERR_UserExists = NERR_Base + 124;
            public const uint ERROR_INVALID_PARAMETER = 0x0057;
        }

        #endregion Private Constants
        #region Private Enumerations

        /// <summary>
        /// Native account flag bits. UF_MACHINE_ACCOUNT_MASK and UF_ACCOUNT_TYPE_MASK share 0x3F00,
        /// and UF_SETTABLE_BITS covers the bits that may be set.
        /// </summary>
        [Flags]
        private enum UserFlag : UInt32
        {
            UF_SCRIPT = 0x0001,
            UF_ACCOUNTDISABLE = 0x0002,
            UF_HOMEDIR_REQUIRED = 0x0008,
            UF_LOCKOUT = 0x0010,
            UF_PASSWD_NOTREQD = 0x0020,
            UF_PASSWD_CANT_CHANGE = 0x0040,
            UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x0080,
            UF_TEMP_DUPLICATE_ACCOUNT = 0x0100,
            UF_NORMAL_ACCOUNT = 0x0200,
            UF_INTERDOMAIN_TRUST_ACCOUNT = 0x0800,
            UF_WORKSTATION_TRUST_ACCOUNT = 0x1000,
            UF_SERVER_TRUST_ACCOUNT = 0x2000,
            UF_MACHINE_ACCOUNT_MASK = 0x3F00,
            UF_ACCOUNT_TYPE_MASK = 0x3F00,
            UF_DONT_EXPIRE_PASSWD = 0x10000,
            UF_MNS_LOGON_ACCOUNT = 0x20000,
            UF_SMARTCARD_REQUIRED = 0x40000,
            UF_TRUSTED_FOR_DELEGATION = 0x80000,
            UF_NOT_DELEGATED = 0x100000,
            UF_USE_DES_KEY_ONLY = 0x200000,
            UF_DONT_REQUIRE_PREAUTH = 0x400000,
            UF_PASSWORD_EXPIRED = 0x800000,
            UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x1000000,
            UF_NO_AUTH_DATA_REQUIRED = 0x2000000,
            UF_PARTIAL_SECRETS_ACCOUNT = 0x4000000,
            UF_USE_AES_KEYS = 0x8000000,
            UF_SETTABLE_BITS = 0x0FFF3BFB
        }

        /// <summary>
        /// Selects which native record layout the NetUser calls read or write; it must match the
        /// struct being marshaled.
        /// </summary>
        private enum UserLevel { USER_INFO_1 = 1, USER_INFO_2 = 2, USER_INFO_3 = 3, USER_INFO_4 = 4, USER_INFO_10 = 10 }

        /// <summary>
        /// Privilege levels 0 to 2; USER_PRIV_MASK covers the two low bits.
        /// </summary>
        private enum USER_PRIV : uint
        {
            USER_PRIV_GUEST = 0,
            USER_PRIV_USER = 1,
            USER_PRIV_ADMIN = 2,
            USER_PRIV_MASK = 3
        }

        #endregion Private Enumerations
        #region Private Structs

        /// <summary>
        /// Field order and types must match the native USER_INFO_1, because the struct is passed by
        /// reference and copied out of native buffers. Each string travels as a pointer to a UTF-16
        /// string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct USER_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;

            /// <summary>
            /// Filled in by the native side on reads; left at 0 when adding.
            /// </summary>
            public uint PasswordAge;
            public USER_PRIV Priv;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string HomeDir;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Comment;
            public UserFlag Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ScriptPath;
        }

        #endregion Private Structs
        #region Pinvoke Externals

        // http://msdn.microsoft.com/en-us/library/aa370650(VS.85).aspx
        // http://www.pinvoke.net/default.aspx/netapi32.NetUserDel

        [DllImport("Netapi32.dll", EntryPoint = "NetUserDel", CharSet = CharSet.Unicode, SetLastError = true)]
        extern private static uint netUserDel(
            string servername,
            string username
        );

        // http://www.pinvoke.net/default.aspx/netapi32.NetUserAdd

        [DllImport("Netapi32.dll", EntryPoint = "NetUserAdd", CharSet = CharSet.Unicode, SetLastError = true)]
        extern private static uint netUserAdd(
            string servername,
            UserLevel level, //always 1
            ref USER_INFO_1 userInfo,
            out int param_err
        );

        /// <summary>
        /// The native side allocates the returned buffer, and every caller releases it with
        /// netApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetUserGetInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        extern private static uint netUserGetInfo(
            string servername,
            string username,
            UserLevel level,
            out IntPtr BufPtr
        );

        /// <summary>
        /// Writes the whole level-1 record, so fields that should stay unchanged must carry their
        /// current values.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetUserSetInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        extern private static uint netUserSetInfo(
            string servername,
            string username,
            UserLevel level,
            ref USER_INFO_1 buf,
            out int param_err
        );

        /// <summary>
        /// Releases buffers returned by netUserGetInfo.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree", CharSet = CharSet.Unicode, SetLastError = true)]
        extern private static uint netApiBufferFree(
            IntPtr BufPtr
        );

        #endregion Pinvoke Externals
    }
}
