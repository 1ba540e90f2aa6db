using System;
using System.Runtime.InteropServices;

namespace Legacy.Kernel
{
    public static class Handle
    {
        /// <summary>
        /// A Unix logon gives no token (Legacy.Advapi32.Security): nothing to close.
        /// </summary>
        public static bool CloseHandle(IntPtr handle)
        {
            return Legacy.Advapi32.User.IsUnix || closeHandle(handle);
        }

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool closeHandle(IntPtr handle);
    }
}
