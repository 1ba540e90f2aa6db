using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ForeignMigratorCore
{
    /// <summary>
    /// The texts of one module in the user's language: localeDir/&lt;culture&gt;/&lt;module&gt;.txt, else
    /// localeDir/en-US/&lt;module&gt;.txt. Each line is KEY=text, the text a format string such as
    /// "Restore of {0} started"; blank lines and lines starting with # are skipped.
    /// </summary>
    public class NewTranslator
    {
        private readonly Dictionary<string, string> m_texts = new Dictionary<string, string>();

        /// <summary>
        /// Throws when neither file is there.
        /// </summary>
        public NewTranslator(string localeDir, string module)
        {
            string file = Path.Combine(localeDir, CultureInfo.CurrentUICulture.Name, module + ".txt");
            if (!File.Exists(file))
                file = Path.Combine(localeDir, "en-US", module + ".txt");
            foreach (string line in File.ReadAllLines(file))
            {
                int delimiter = line.IndexOf('=');
                if (delimiter > 0 && !line.StartsWith("#"))
                    m_texts[line.Substring(0, delimiter).Trim()] = line.Substring(delimiter + 1).Trim();
            }
        }

        /// <summary>
        /// Throws for a key that has no text.
        /// </summary>
        public string GetString(string key)
        {
            string text;
            if (!m_texts.TryGetValue(key, out text))
                throw new MigratorException(string.Format("No text for '{0}' in the locale files.", key));
            return text;
        }

        public string Format(string key, params object[] args)
        {
            return string.Format(GetString(key), args);
        }
    }
}
