/*
 * Reads product settings from a configuration key in the 32-bit view of the local machine
 * registry, and writes some of them back. The static constructor reads the Debug flag once, and
 * DebugMode then serves that cached value. Every other property opens the registry again on each
 * access, so changes made elsewhere show up at once. Optional settings fall back to null, 0 or
 * Disabled when the key or value is missing. Directory lookups instead wrap any failure in an
 * Exception that names the missing setting.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace psacommon
{
    public class PSAConfig
    {
        #region Members
        protected static bool m_DebugMode = false;
        #endregion

        #region Static members
        /// <summary>
        /// Debug mode
        /// </summary>
        public static bool DebugMode
        {
            get
            {
                return m_DebugMode;
            }
            set
            {
                m_DebugMode = value;
            }
        }
        #endregion

        static PSAConfig()
        {
            try
            {
                // Any failure below, including a Debug value stored as a string, which fails the
                // int cast, leaves debug mode off; for example 1 turns it on and 0 leaves it off.
                m_DebugMode = false;

                RegistryKey rk = OpenConfigKey(false);
                object val = rk != null ? rk.GetValue("Debug") : null;
                if (val != null)
                {
                    m_DebugMode = (int)val != 0;
                }
            }
            catch
            {
            }
        }

        protected static string ConfigKeyRoot
        {
            get { return @"SOFTWARE\Zalnotor\PSA Config\Config"; }
        }

        protected static RegistryKey OpenConfigKey(bool writable)
        {
            // The 32-bit view places these keys under the WOW6432Node branch on a 64-bit system.
            // The call returns null when the key is absent, so each setter's SetValue then throws.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(ConfigKeyRoot, writable);
        }

        public static SpamFilterModes SpamFilterMode
        {
            get
            {
                RegistryKey rk = OpenConfigKey(false);
                object val = rk != null ? rk.GetValue("SpamFilterMode") : null;
                // Unboxing into the enum works only when the stored value is a DWORD; a string
                // value throws here.
                return (val == null) ? SpamFilterModes.Disabled : (SpamFilterModes)val;
            }
            set
            {
                OpenConfigKey(true).SetValue("SpamFilterMode", (int)value);
            }
        }

        public static string SpamFilterUserConfigsPath
        {
            get
            {
                RegistryKey rk = OpenConfigKey(false);
                // Returns null when the key or value is missing; a non-string value throws on the
                // cast.
                return (string)(rk != null ? rk.GetValue("SpamFilterUserConfigsPath") : null);
            }
            set
            {
                OpenConfigKey(true).SetValue("SpamFilterUserConfigsPath", value);
            }
        }

        public static string SpamFilterUserConfigTemplateFile
        {
            get
            {
                RegistryKey rk = OpenConfigKey(false);
                return (string)(rk != null ? rk.GetValue("SpamFilterUserConfigTemplateFile") : null);
            }
            set
            {
                OpenConfigKey(true).SetValue("SpamFilterUserConfigTemplateFile", value);
            }
        }

        public static int MaxSpamSize
        {
            get
            {
                RegistryKey rk = OpenConfigKey(false);
                // The registry value name differs from the property name; a missing value yields
                // 0.
                object val = rk != null ? rk.GetValue("MaxSpamMailSize") : null;
                return (val == null) ? 0 : (int)val;
            }
            set
            {
                OpenConfigKey(true).SetValue("MaxSpamMailSize", value);
            }
        }

        public static int MaxSpamThreads
        {
            get
            {
                RegistryKey rk = OpenConfigKey(false);
                object val = rk != null ? rk.GetValue("MaxSpamThreads") : null;
                return (val == null) ? 0 : (int)val;
            }
            set
            {
                OpenConfigKey(true).SetValue("MaxSpamThreads", value);
            }
        }

        public static string PerlDirectory
        {
            get
            {
                try
                {
                    RegistryKey local_macine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    // Two lookups are needed: first the current version name, then the default
                    // value of the subkey named by that version. A missing key gives a null
                    // reference, which is caught and wrapped.
                    RegistryKey key = local_macine.OpenSubKey("SOFTWARE\\ActiveState\\ActivePerl");
                    string ver = (string)key.GetValue("CurrentVersion");
                    key = local_macine.OpenSubKey("SOFTWARE\\ActiveState\\ActivePerl\\" + ver);
                    string str = (string)key.GetValue("");
                    return str;
                }
                catch (Exception e)
                {
                    throw new Exception("Unable get perl directory: " + e.Message, e);
                }
            }
        }

        public static string ZalnotorPerlDirectory
        {
            get
            {
                try
                {
                    return (string)RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Zalnotor\Installer\ElratixPerl").GetValue("INSTALLDIR");
                }
                catch (Exception e)
                {
                    throw new Exception("Unable get perl directory: " + e.Message, e);
                }
            }
        }

        public static string SpamAssassinDirectory
        {
            get
            {
                try
                {
                    return (string)RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\ZALNOTOR\Installer\SpamAssassin").GetValue("INSTALLDIR");
                }
                catch (Exception e)
                {
                    throw new Exception("Unable get SpamAssassin directory: " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Admin directory path
        /// </summary>
        public static string ProductAdminDirectory
        {
            get
            {
                // When PRODUCT_ROOT_D is absent, ProductRootDirectory returns null and
                // Path.Combine throws ArgumentNullException.
                return System.IO.Path.Combine(ProductRootDirectory, "admin");
            }
        }

        public static string ProductPrivateTempDirectory
        {
            get
            {
                return System.IO.Path.Combine(ProductRootDirectory, @"PrivateTemp");
            }
        }

        public static string ProductRootDirectory
        {
            get
            {
                try
                {
                    // A missing key throws and is wrapped here, but a missing value returns null
                    // without error.
                    return (string)OpenConfigKey(false).GetValue("PRODUCT_ROOT_D");
                }
                catch (Exception e)
                {
                    throw new Exception("Unable get product directory: " + e.Message, e);
                }
            }
        }
        public static string UpdateURI
        {
            get
            {
                try
                {
                    return (string)OpenConfigKey(false).GetValue("UPDATER_CONFIG_URL");
                }
                catch (Exception e)
                {
                    throw new Exception("Unable get product UpdateURI: " + e.Message, e);
                }
            }
            set
            {
                OpenConfigKey(true).SetValue("UPDATER_CONFIG_URL", value);
            }
        }
        public static string VHostsRootDirectory
        {
            get
            {
                try
                {
                    return (string)OpenConfigKey(false).GetValue("HTTPD_VHOSTS_D");
                }
                catch (Exception e)
                {
                    throw new Exception("Unable get vhosts directory: " + e.Message, e);
                }
            }
        }

        public static string CronDirectoryPath
        {
            get
            {
                RegistryKey rk = OpenConfigKey(false);
                // The as cast returns null for a non-string value instead of throwing.
                return (rk != null ? rk.GetValue("CRON_DIRECTORY") : null) as string;
            }
        }

    }
}
