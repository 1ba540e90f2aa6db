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

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, ref IntPtr token);
    }
}
