using System;

namespace ForeignMigratorCore
{
    public static class MigratorConfig
    {
        /// <summary>
        /// The program's folder, set at start.
        /// </summary>
        public static string WorkDirectory { get; set; }

        /// <summary>
        /// The folder given by --logpath; null without it.
        /// </summary>
        public static string SessionDirectory { get; set; }

        /// <summary>
        /// A value of a subkey of the panel's Config key (name "" is the default value); null when
        /// the key or the value is missing.
        /// </summary>
        public static object GetSubKeyValue(string subKey, string name)
        {
            using (var key = ixvarel.Config.OpenSubKey(subKey))
                return key?.GetValue(name);
        }
    }
}
