/*
 * Loads the custom buttons of one owner level and id from custom_buttons and turns each row into a
 * schema Custombutton. getCustomButtonsByOwner selects the ids, skips excluded ones and calls
 * getCustomButtonById for each; that method reads the full row and hands it to
 * processCustomButton, which maps columns, decodes the options bitmask and attaches the icon file
 * through the dump agent's content builder. Failures are turned into warnings at two levels, per
 * button lookup and per row in the owner loop, so one bad button does not stop the rest from being
 * dumped.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System;
using System.Collections.Generic;
using System.IO;

namespace psa9dumpagent.Dumpers
{
    sealed internal class CustomButtonDumper : Dumper
    {
        public CustomButtonDumper (Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        {
        }

        /// <summary>
        /// Owner is passed through only to the content builder, so that the icon file is tied to
        /// the object that contains this button.
        /// </summary>
        private Custombutton processCustomButton(object Owner, PSASQLRecordSet rs)
        {
            Custombutton oCustomButton = new Custombutton();

            oCustomButton.conhelp = rs["conhelp"];
            oCustomButton.sortPriority = rs["sort_key"];
            oCustomButton.text = rs["text"];
            oCustomButton.url = rs["url"];
            // The place column is mapped to the enum by replacing '-' with '_'. An unknown value
            // makes Enum.Parse throw, which getCustomButtonById turns into a warning and a null
            // button.
            oCustomButton.interfacePlace = new InterfacePlaceTypeEntity((InterfacePlaceType)Enum.Parse(typeof(InterfacePlaceType), rs["place"].Replace('-', '_')));

            // Empty text and url are replaced with "button" and "/", so the output never has them
            // blank.
            if (string.IsNullOrEmpty(oCustomButton.text))
                oCustomButton.text = "button";
            if (string.IsNullOrEmpty(oCustomButton.url))
                oCustomButton.url = "/";

            string sOptions = rs["options"];

            if (!string.IsNullOrEmpty(sOptions))
            {
                int options = 0;
                // A value that does not parse leaves options at 0, so no URL options are added and
                // all three flags below come out false.
                Int32.TryParse(sOptions, out options);

                List<UrlOption> urlOption = new List<UrlOption>();

                // Each bit adds one URL option, for example options = 6 (2 | 4) adds ClientLogin
                // and ClientPassword. Bits 64, 128 and 256 are not URL options; they set the flags
                // below.
                if ((options & 1) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.DomainName));

                if ((options & 2) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.ClientLogin));

                if ((options & 4) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.ClientPassword));

                if ((options & 8) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.CustomerId));

                if ((options & 16) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.ClientId));

                if ((options & 32) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.DomainId));

                if ((options & 512) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.LocaleId));

                if ((options & 1024) != 0)
                    urlOption.Add(new UrlOption(UrlOptionName.UILanguage));

                oCustomButton.urlOption = urlOption;
                // These three flags are set only when the options column is non-empty; otherwise
                // they stay unset on the button.
                oCustomButton.visibleToSublogins = new CBoolean((options & 128) != 0);
                oCustomButton.openInSameFrame = new CBoolean((options & 256) != 0);
                oCustomButton.noFrame = new CBoolean((options & 64) != 0);
            }

            string iconFile = rs["file"];

            if (!string.IsNullOrWhiteSpace(iconFile))
            {
                iconFile = DumpEnv.getCustomButtonFile(iconFile);
                // The icon is attached only if the resolved file exists on disk, and its content
                // name is built from the row id, for example "icon_12".
                if (File.Exists(iconFile))
                    DumpAgent.CreateContentBuilder().AddFileToContent(oCustomButton, CidType.CustomButtonIcon, iconFile, Owner, String.Format("icon_{0}", rs["id"]));
            }

            string planItemName = rs["plan_item_name"];
            if (!string.IsNullOrWhiteSpace(planItemName))
            {
                oCustomButton.templatePlanItem = new TemplatePlanItem(planItemName, "");
            }

            return oCustomButton;
        }

        /// <summary>
        /// Returns an empty list when ownerId is empty. Otherwise one Custombutton is returned for
        /// each matching id that is not excluded and that loads without error.
        /// </summary>
        public List<Custombutton> getCustomButtonsByOwner(object Owner, CustomButtonLevel ownerType, string ownerId, string[] excludeIds)
        {
            List<Custombutton> oCustomButtons = new List<Custombutton>();

            if (!string.IsNullOrEmpty(ownerId))
            {
                // Array.BinarySearch below needs a sorted array, so the caller's array is sorted
                // in place and the caller sees it reordered.
                if (excludeIds != null)
                    Array.Sort(excludeIds);

                using (PSASQLRecordSet rsButtons = Db.query("SELECT `id` FROM `custom_buttons` WHERE `level` = ? AND `level_id` = ?", (Int32)ownerType, ownerId))
                {
                    while (rsButtons.next())
                    {
                        try
                        {
                            if (excludeIds != null && excludeIds.Length > 0 && Array.BinarySearch(excludeIds, rsButtons[0]) >= 0)
                                continue;

                            Custombutton oCustomButton = getCustomButtonById(Owner, rsButtons[0]);
                            if (oCustomButton != null)
                                oCustomButtons.Add(oCustomButton);
                        }
                        catch (Exception ex)
                        {
                            // This catches failures from the exclusion check or the lookup, so the
                            // loop goes on with the next id.
                            DumpEnv.addWarning(String.Format("Could not backup custom button with id '{0}', owner '{1}', owner-id '{2}'",
                                rsButtons[0], ownerType, ownerId), ex.Message);
                        }
                    }
                }
            }
            return oCustomButtons;
        }

        /// <summary>
        /// Returns null when buttonId is empty, when no row matches, or when mapping fails. A
        /// missing row is raised as an exception on purpose so that it reaches the same warning
        /// path.
        /// </summary>
        private Custombutton getCustomButtonById(object Owner, string buttonId)
        {
            Custombutton oCustomButton = null;
            if (!string.IsNullOrEmpty(buttonId))
            {
                try
                {
                    using (PSASQLRecordSet rsButton = Db.query("SELECT * FROM `custom_buttons` WHERE `id` = ? AND place <> '?'", buttonId, string.Empty))
                    {
                        if (rsButton.next())
                            oCustomButton = processCustomButton(Owner, rsButton);
                        else
                            throw new BUException("Cannot find custom button in the database");
                    }
                }
                catch (Exception ex)
                {
                    DumpEnv.addWarning(String.Format("Cannot dump custom button with id '{0}'", buttonId), ex.Message);
                }
            }
            return oCustomButton;
        }
    }
}
