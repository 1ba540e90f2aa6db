using System;
using System.Runtime.InteropServices;

namespace Legacy.Advapi32
{
    /// <summary>
    /// Logon of a Windows account, whose token the caller impersonates and then closes with
    /// Legacy.Kernel.Handle.CloseHandle.
    /// </summary>
    public static class Security
    {
        public enum LogonUserParam
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK = 3,
            LOGON32_PROVIDER_DEFAULT = 0,
            LOGON32_PROVIDER_WINNT50 = 3,
        }

        /// <summary>
        /// Where there is no advapi32 (Unix), a logon of this machine's user (User), the token its uid.
        /// </summary>
        public static bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, ref IntPtr token)
        {
            return User.IsUnix ? User.unixLogon(userName, password, ref token) : logonUser(userName, domain, password, logonType, logonProvider, ref token);
        }

        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool logonUser(string userName, string domain, string password, int logonType, int logonProvider, ref IntPtr token);
    }
}
