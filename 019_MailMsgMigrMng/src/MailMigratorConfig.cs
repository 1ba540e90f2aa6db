using System;
using System.Collections.Specialized;
using System.IO;
using ForeignMigratorCore;

namespace MailMsgMigrMng
{
    /// <summary>
    /// The mail migrator's settings, read from the program's platform settings (the Platforms
    /// section of its .exe.config: one key a setting, named like the property).
    /// </summary>
    public static class MailMigratorConfig
    {
        /// <summary>
        /// The provider that backs up when none is named, e.g. "IMAP4"; else the panel's mail
        /// server decides.
        /// </summary>
        public static string DefaultBackupProvider { get; set; }
        public static string DefaultRestoreProvider { get; set; }
        /// <summary>
        /// Each message is restored through IMAP first, the restore provider taking only what IMAP
        /// cannot.
        /// </summary>
        public static bool SmartRestore { get; set; }
        public static bool DoNotLoadProviders { get; set; }
        public static bool SkipBackupMailMessages { get; set; }
        /// <summary>
        /// XML of Provider elements with the providers' parameters, e.g.
        /// &lt;Provider idString="POP3" Address="127.0.0.1" Port="110"/&gt;.
        /// </summary>
        public static string ProviderParameters { get; set; }

        /// <summary>
        /// The folder of the provider plug-ins: the program's folder.
        /// </summary>
        public static string MailMigratorConfigDirectory
        {
            get { return MigratorConfig.WorkDirectory; }
        }

        /// <summary>
        /// The texts' folder: locale in the program's folder.
        /// </summary>
        public static string MailMigratorLocaleDirectory
        {
            get { return Path.Combine(MigratorConfig.WorkDirectory, "locale"); }
        }

        /// <summary>
        /// Takes the settings that config holds (a NameValueCollection of the platform); null or
        /// missing keys leave the others as they are.
        /// </summary>
        public static void ReadConfig(object config)
        {
            var settings = config as NameValueCollection;
            if (settings == null)
                return;
            DefaultBackupProvider = settings["DefaultBackupProvider"] ?? DefaultBackupProvider;
            DefaultRestoreProvider = settings["DefaultRestoreProvider"] ?? DefaultRestoreProvider;
            SmartRestore = readBool(settings["SmartRestore"], SmartRestore);
            DoNotLoadProviders = readBool(settings["DoNotLoadProviders"], DoNotLoadProviders);
            SkipBackupMailMessages = readBool(settings["SkipBackupMailMessages"], SkipBackupMailMessages);
            ProviderParameters = settings["ProviderParameters"] ?? ProviderParameters;
        }

        private static bool readBool(string value, bool defaultValue)
        {
            return value == null ? defaultValue : bool.Parse(value);
        }
    }
}
