using psaobsolete;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Legacy.Advapi32
{
    /// <summary>
    /// Where Windows' account API is missing (Unix), the accounts are this machine's users
    /// (/etc/passwd, /etc/shadow): an account is disabled while its password is locked ('!'),
    /// usermod locks and unlocks it; a logon checks the password against the shadow hash (crypt)
    /// and gives no token (none is used here). A user this machine does not have is NERR_UserNotFound.
    /// </summary>
    public static partial class User
    {
        internal static bool IsUnix
        {
            get { return Path.DirectorySeparatorChar == '/'; }
        }

        /// <summary>
        /// The user's /etc/shadow fields, null for a user this machine does not have.
        /// </summary>
        private static string[] shadowEntry(string userName)
        {
            string name = psa.getUserNameWithoutDomain(userName);
            foreach (string line in File.ReadAllLines("/etc/shadow"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 1 && fields[0] == name) { return fields; }
            }
            return null;
        }

        private static string[] existingShadowEntry(string userName)
        {
            string[] fields = shadowEntry(userName);
            if (fields == null) { throw new Win32Exception((int)NET_API_STATUS.NERR_UserNotFound, "The user name could not be found: " + userName); }
            return fields;
        }

        private static bool unixIsEnabled(string userName)
        {
            return !existingShadowEntry(userName)[1].StartsWith("!");
        }

        private static void unixEnable(string userName, bool on)
        {
            existingShadowEntry(userName);
            var start = new ProcessStartInfo("usermod", (on ? "-U " : "-L ") + psa.getUserNameWithoutDomain(userName)) { UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(start))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) { throw new Win32Exception(p.ExitCode, error.Trim()); }
            }
        }

        internal static bool unixLogon(string userName, string password, ref IntPtr token)
        {
            string[] shadow = shadowEntry(userName);
            if (shadow == null || shadow[1].Length < 2 || shadow[1] != Marshal.PtrToStringAnsi(crypt(password ?? "", shadow[1]))) { return false; }
            return true;
        }

        [DllImport("libcrypt.so.1")]
        extern private static IntPtr crypt(string key, string salt);
    }
}
