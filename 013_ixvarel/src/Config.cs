using System;
using System.IO;
using Microsoft.Win32;

namespace ixvarel
{
    /// <summary>
    /// The panel's settings under HKLM\SOFTWARE\Zalnotor\PSA Config\Config, as psacommon's
    /// PSAConfig reads them.
    /// </summary>
    public class Config : psacommon.PSAConfig
    {
        public static string DumpTempDir
        {
            get { return ProductDumpTempDirectory; }
        }

        public static string ZalnotorBinDir
        {
            get { return Path.Combine(ProductAdminDirectory, "bin"); }
        }

        /// <summary>
        /// Error reports leave the machine only when the DWORD FeedbackAllowed is set to non-zero.
        /// </summary>
        public static bool IsFeedbackAllowed
        {
            get { return GetValue("FeedbackAllowed") is int allowed && allowed != 0; }
        }

        /// <summary>
        /// Returns null when the key or the value is missing.
        /// </summary>
        public static object GetValue(string name)
        {
            using (RegistryKey key = OpenConfigKey(false))
                return key?.GetValue(name);
        }

        public static RegistryKey OpenSubKey(string subKey)
        {
            using (RegistryKey key = OpenConfigKey(false))
                return key?.OpenSubKey(subKey);
        }

        public static Version getPSAVersion()
        {
            return psacommon.PSAUtils.getPSAVersion();
        }
    }
}
