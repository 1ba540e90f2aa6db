/*
 * Reads plan items from the PlanItems table and turns each row into a schema PlanItem with its
 * visibility, the object kinds it applies to and its name/value properties from
 * PlanItemProperties. For items of the CUSTOM type whose "file" property points at an existing
 * file, that icon file is also attached to the backup content under the owner passed in. A
 * separate, lazily filled list holds only the item names. Rows that fail to convert are reported
 * as warnings and left out, so the returned list can be shorter than the table.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace psa9dumpagent.Dumpers
{
    /// <summary>
    /// Dumps plan_items
    /// </summary>
    internal sealed class PlanItemsDumper : Dumper
    {

        /// <summary>
        /// Property name whose value is taken as the path of a custom button icon.
        /// </summary>
        private const string PLAN_ITEM_CUSTOM_PROPERTY_ICON = "file";

        /// <summary>
        /// Cache behind PlanItemNames; null means the names have not been loaded yet.
        /// </summary>
        private List<string> m_planItemNames;

        public PlanItemsDumper(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        {
        }

        /// <summary>
        /// Returns list of 'plan_items.name'-s  
        /// </summary>
        public List<string> PlanItemNames
        {
            get
            {
                // Loaded on first access and reused afterwards, so rows added to PlanItems later
                // are not seen by this instance.
                if (m_planItemNames == null)
                {
                    m_planItemNames = getPlanItemNames();
                }
                return m_planItemNames;
            }
        }

        private List<string> getPlanItemNames()
        {
            List<string> planItemNameList = new List<string>();
            using (PSASQLRecordSet recordSet = Db.query("SELECT `name` from PlanItems"))
            {
                while (recordSet.next())
                {
                    planItemNameList.Add(recordSet["name"]);
                }
            }
            return planItemNameList;
        }

        /// <summary>
        /// Builds one PlanItem per PlanItems row; owner is used only as the owner handed to
        /// AddFileToContent when an icon file is attached.
        /// </summary>
        public List<PlanItem> getPlanItems(object owner)
        {
            List<PlanItem> planItemList = new List<PlanItem>();
            using (PSASQLRecordSet recordSet = Db.query("SELECT * from PlanItems"))
            {
                while (recordSet.next())
                {
                    // The id is read before the try so it is in scope for the warning in the catch
                    // block; it also keys the property query and the icon content name.
                    int planItemId = recordSet.getInt32("id");
                    try
                    {
                        // The classname column must convert to a PlanItemType; if it does not, the
                        // exception sends this row to the warning path and the item is dropped.
                        PlanItemTypeEntity type = new PlanItemTypeEntity(recordSet.getEnum<PlanItemType>("classname")); 
                        PlanItem planItem = new PlanItem();
                        planItem.name = recordSet["name"];
                        planItem.type = type;
                        planItem.guid = recordSet["uuid"];
                        // Only the exact text "1" counts as true; any other value, including an
                        // empty one, gives false. The applicable flags below follow the same rule.
                        planItem.visible = new CBoolean(recordSet["isVisible"] == "1");

                        // Each enabled kind gets an empty DumpObject whose presence marks the item
                        // as applicable to that kind; disabled kinds stay null.
                        Applicable applicable = new Applicable();
                        if (recordSet["applicableToSubscription"] == "1")
                        {
                            applicable.subscription = new DumpObject();
                        }
                        if (recordSet["applicableToEmail"] == "1")
                        {
                            applicable.email = new DumpObject();
                        }
                        if (recordSet["applicableToSite"] == "1")
                        {
                            applicable.site = new DumpObject();
                        }
                        planItem.applicable = applicable;

                        planItem.properties = new PlanItemProperties();
                        planItem.properties.planItemProperty = new List<PlanItemProperty>();

                        string pathToCustomButton = null;
                        using (PSASQLRecordSet rs2 = Db.query("SELECT name, value FROM PlanItemProperties WHERE plan_item_id = ?", planItemId))
                        {
                            while (rs2.next())
                            {
                                string propName = rs2["name"];
                                string propValue = rs2["value"];

                                // If several "file" properties exist, the last one read wins;
                                // every property, this one included, is still added to the list.
                                if (propName == PLAN_ITEM_CUSTOM_PROPERTY_ICON)
                                {
                                    pathToCustomButton = propValue;
                                }

                                planItem.properties.planItemProperty.Add(new PlanItemProperty(propName, propValue));
                            }
                        }

                        // add custom button file to backup ONLY for CUSTOM button  
                        if (planItem.type.Value == PlanItemType.CUSTOM && !string.IsNullOrEmpty(pathToCustomButton))
                        {
                            string fileToInclude = DumpEnv.getCustomButtonFile(pathToCustomButton);
                            // A missing icon file is skipped without a warning, and the item is
                            // still dumped without it.
                            if (File.Exists(fileToInclude))
                            {
                                ContentBuilder cb = this.DumpAgent.CreateContentBuilder();
                                // The content is named after the row id, e.g. id 7 gives
                                // "icon_planitem_7".
                                cb.AddFileToContent(planItem, CidType.PLAN_ITEM_ICON, fileToInclude, owner, string.Format("icon_planitem_{0}", planItemId));
                            }
                        }
                        planItemList.Add(planItem);
                    }
                    catch (Exception e)
                    {
                        // Only the exception message is logged; the row is dropped and the loop
                        // goes on with the next one.
                        DumpEnv.addWarning(string.Format("Unable to backup PlanItem id '{0}'", planItemId), e.Message);
                    }
                }
            }

            return planItemList;
        }
    }
}
