using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;

namespace ForeignMigratorEngineCore.Configuration
{
    /// <summary>
    /// The Platforms section of a program's .exe.config: the settings of each platform, by its id.
    /// <code>
    /// &lt;Platforms&gt;
    ///   &lt;Platform id="{10FB3A3D-BBCC-4270-9B67-28024D279180}"&gt;
    ///     &lt;add key="DefaultBackupProvider" value="IMAP4" /&gt;
    ///   &lt;/Platform&gt;
    /// &lt;/Platforms&gt;
    /// </code>
    /// </summary>
    public class PlatformsConfig : IConfigurationSectionHandler
    {
        private const string c_sectionName = "Platforms";

        /// <summary>
        /// Hashtable of platform id (in any case) to its settings (NameValueCollection).
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            var platforms = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode platform in section.SelectNodes("Platform"))
            {
                var settings = new NameValueCollection();
                foreach (XmlNode setting in platform.SelectNodes("add"))
                    settings[setting.Attributes["key"].Value] = setting.Attributes["value"].Value;
                platforms[platform.Attributes["id"].Value] = settings;
            }
            return platforms;
        }

        /// <summary>
        /// The settings of the platform (a NameValueCollection); null when the program's config has
        /// no such platform or no Platforms section.
        /// </summary>
        public static object GetConfig(string platformId)
        {
            var platforms = ConfigurationManager.GetSection(c_sectionName) as Hashtable;
            return platforms == null ? null : platforms[platformId];
        }
    }
}
