/*
 * Reads a string value under HKEY_LOCAL_MACHINE through direct Win32 registry calls, using the
 * 64-bit registry view even from a 32-bit process. Any nonzero status from opening or querying
 * yields null, and an opened key is closed in the finally block.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ixvarel
{
    static class RegistryHelper
    {
        private enum RegSAM
        {
            QueryValue = 0x0001,
            WOW64_64Key = 0x0100,
        }

        static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001);
        static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto)]
        static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint ulOptions, int samDesired, out UIntPtr phkResult);

        [DllImport("Advapi32.dll")]
        static extern int RegCloseKey(UIntPtr hKey);

        [DllImport("advapi32.dll")]
        static extern int RegQueryValueEx(UIntPtr hKey, string valueName, int reserved, ref uint lpType, StringBuilder lpData, ref uint lpcbData);

        public static string GetHKLMRegistryValue64(string keyName, string valueName)
        {
            UIntPtr key = UIntPtr.Zero;

            try
            {
                // Only query rights are requested; WOW64_64Key bypasses redirection to the 32-bit
                // view.
                int result = RegOpenKeyEx(HKEY_LOCAL_MACHINE, keyName, 0, (int)RegSAM.QueryValue | (int)RegSAM.WOW64_64Key, out key);
                if (result != 0)
                    return null;

                uint type = 0;
                // A value larger than the 1024-byte size passed in makes the query return a
                // nonzero status, and so null.
                uint dataBuffLength = 1024;
                var data = new StringBuilder(1024);
                result = RegQueryValueEx(key, valueName, 0, ref type, data, ref dataBuffLength);
                if (result != 0)
                    return null;

                return data.ToString();
            }
            finally
            {
                if (key != UIntPtr.Zero)
                    RegCloseKey(key);
            }
        }
    }
}
