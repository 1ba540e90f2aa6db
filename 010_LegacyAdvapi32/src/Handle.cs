using System;
using System.Runtime.InteropServices;

namespace Legacy.Kernel
{
    public static class Handle
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
