using System;
using System.Reflection;
using Microsoft.Win32;

namespace MailMsgMigrMng
{
    public abstract partial class MailSrvProvider
    {
        /// <summary>
        /// The type of a mail server's COM class by its ProgID; null when it is not registered.
        /// Where the runtime has no COM (Mono throws), the class is a .NET one registered as
        /// regasm registers it: HKLM\SOFTWARE\Classes\&lt;ProgID&gt;\CLSID names the class id, whose
        /// InprocServer32 key holds the Class and the CodeBase of its assembly.
        /// </summary>
        protected static Type GetTypeFromProgID(string progID)
        {
            try
            {
                return Type.GetTypeFromProgID(progID);
            }
            catch (NotImplementedException)
            {
            }
            string clsid;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + progID + @"\CLSID"))
                clsid = key == null ? null : key.GetValue("") as string;
            if (clsid == null)
                return null;
            string className, codeBase;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + clsid + @"\InprocServer32"))
            {
                if (key == null)
                    return null;
                className = key.GetValue("Class") as string;
                codeBase = key.GetValue("CodeBase") as string;
            }
            return codeBase == null || className == null ? null : Assembly.LoadFrom(new Uri(codeBase).LocalPath).GetType(className);
        }
    }
}
