/*
 * Loads the PHP settings for one settings id: an optional notice text from PhpSettingsCustom and
 * the name/value parameters from PhpSettingsParameters. Returns null when both are absent, so an
 * id with no data produces no settings object.
 */
using psadumpagent;
using psadumpschema;
using System;
using System.Collections.Generic;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class PhpSettingsDumper : Dumper
        {
            public const string PHP_SETTING_ID = "phpSettingsId";

            public PhpSettingsDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }

            /// <summary>
            /// Dumps all params having specified settingsId 
            /// </summary>
            public PhpSettings DumpSettings(string settinsId)
            {
                // Convert.ToUInt64 throws FormatException for non-numeric text and
                // OverflowException for negative or too large values; a null string gives 0.
                return DumpSettings(Convert.ToUInt64(settinsId));
            }
			
            private PhpSettings DumpSettings(ulong settinsId)
            {
                PhpSettings phpSettings = new PhpSettings();

                using (PSASQLRecordSet recordSet = DumpEnv.db.query("SELECT `value` FROM PhpSettingsCustom WHERE `id` = ?", settinsId))
                {
                    // Only the first matching row supplies the notice text.
                    if (recordSet.next())
                    {
                        phpSettings.noticeText = recordSet["value"];
                    }
                }

                phpSettings.settings = new List<psadumpschema.Types.NameValueElement>();

                using (PSASQLRecordSet recordSet = DumpEnv.db.query("SELECT `name`, `value` FROM PhpSettingsParameters WHERE id = ?", settinsId))
                {
                    while (recordSet.next())
                    {
                        phpSettings.settings.Add(new psadumpschema.Types.NameValueElement(recordSet["name"], recordSet["value"]));
                    }
                }

                // Example: an id with no custom row and no parameters returns null, while an id
                // with only a notice text returns an object with an empty settings list.
                if (string.IsNullOrEmpty(phpSettings.noticeText) && phpSettings.settings.Count <= 0)
                    return null;

                return phpSettings;
            }
        }
    }
}
