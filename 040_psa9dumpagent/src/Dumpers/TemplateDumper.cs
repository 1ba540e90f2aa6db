/*
 * Reads hosting plan templates for an owner from the database and builds schema Template objects
 * from them. The public getters pick the template types. getTemplates first creates one Template
 * per Templates row, then fills each from its TmplData key/value rows collected into a dictionary.
 * Helper methods move known keys out of that dictionary into typed properties and remove them, so
 * whatever is left becomes generic TemplateItems. Failures for a single template row or item are
 * logged as warnings, and the remaining templates and items are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using psadumpagent;
using static psadumpagent.DumpEnv;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent.Dumpers
{
	class TemplateDumper : Dumper
	{
		public TemplateDumper(Psa9DumpAgent dumpAgent)
			: base(dumpAgent)
		{ }

		/// <summary>
		/// Domain templates cover two types, and the domain ones come before the domainDefault ones
		/// in the returned list.
		/// </summary>
		public List<Template> getDomainTemplates(string templatesId)
		{
			List<Template> templates = new List<Template>();
			templates.AddRange(getTemplates(TemplateType.domain, templatesId));
			templates.AddRange(getTemplates(TemplateType.domainDefault, templatesId));
			return templates;
		}

		public List<Template> getClientTemplates(string templatesId)
		{
			return getTemplates(TemplateType.client, templatesId);
		}

		public List<Template> getResellerTemplates(string templatesId)
		{
			return getTemplates(TemplateType.reseller, templatesId);
		}

		/// <summary>
		/// A null or empty owner id returns an empty list without querying. Templates are created
		/// before their data is filled, so a template whose fill fails stays in the list with only
		/// id, name, guid and externalId set.
		/// </summary>
		private List<Template> getTemplates(TemplateType templateType, string templatesId)
		{
			if(string.IsNullOrEmpty(templatesId))
			{
				return new List<Template> ();
			}
			List<Template> templates = createTemplates(templateType, templatesId);
			fillTemplateData(templates);
			return templates;
		}

		private void fillTemplateData(List<Template> templates)
		{
			foreach (Template template in templates)
			{
				try
				{
					DumpEnv.addDebug("Filling template data " + template.name);
					fillTemplate(template);
				}
				catch (Exception e)
				{
					DumpEnv.addWarning(String.Format("Could no backup {2} template '{0}' data with id '{1}'", template.name, template.id, template.type), e.Message);
				}
			}
		}

		private List<Template> createTemplates(TemplateType templateType, string templatesId)
		{
			List<Template> result = new List<Template>();
			using (PSASQLRecordSet rs = Db.query("SELECT `id`, `name`, `uuid`, `type`, external_id FROM `Templates` WHERE `owner_id` = ? AND `type` = '?'", templatesId, templateType))
			{
				while (rs.next())
				{
					try
					{
						// A row that fails here is logged and skipped, and the loop moves on to
						// the next row.
						Template template = new Template(rs["id"], templateType);
						template.name = rs["name"];
						template.guid = rs["uuid"];
						// An empty external_id leaves externalId unset instead of storing an empty
						// string.
						if (!string.IsNullOrEmpty(rs["external_id"])) 
						{
							template.externalId = rs["external_id"];
						}	
						result.Add(template);
					}
					catch (Exception e)
					{
						DumpEnv.addWarning(String.Format("Could no backup {2} template '{0}' with id '{1}'", rs["name"], rs["id"], templateType), e.Message);
					}
				}
			}
			return result;
		}


		private void fillTemplate(Template template) 
		{
			List<TemplateItem> template_items = new List<TemplateItem>();

			Dictionary<string, string> templateItemsData = new Dictionary<string, string>();
			// Assigning through the indexer means a later row with the same element overwrites an
			// earlier one.
			using (PSASQLRecordSet rs = Db.query("SELECT `element`, `value` FROM `TmplData` WHERE `tmpl_id` = ?", template.id))
			{
				while (rs.next())
				{
					templateItemsData[rs["element"]] = rs["value"];				
				}
			}

			// These helpers remove the keys they consume from templateItemsData, so they must run
			// before the loop below. Otherwise the same values would be emitted twice, once as a
			// typed property and once as a generic item.
			fillObjectsByReferencesFromTemplate(template, templateItemsData);

			TemplateItem overuseItem = getOveruseItem(template.type, templateItemsData);
			if (overuseItem != null)
			{
				template_items.Add(overuseItem);
			}

			addPhpHandlerSettings(template.type, template_items, templateItemsData);

			// Only the keys no helper consumed are left here. The overuse and PHP items already
			// added stay ahead of these in template_items.
			foreach(string item in templateItemsData.Keys)
			{
				string value = templateItemsData[item];
				try
				{
					// A blank managed_runtime_version is dropped entirely rather than emitted as
					// an empty item.
					if (item == "managed_runtime_version" && string.IsNullOrWhiteSpace(value))
					{
						continue;
					} 
					TemplateItem ti = new TemplateItem(item, value);
					if(item == "webmail" && string.IsNullOrWhiteSpace(ti.Value)) 
					{
						ti.Value = "none";
					}
					if (item == "use_sbnet")
					{
						// Normalises the flag: "1" becomes "true", and any other value, such as
						// "0" or "", becomes "false".
						ti.Value = string.Compare(ti.Value, "1", StringComparison.OrdinalIgnoreCase) == 0 ? "true" : "false";
					}
					template_items.Add(ti);
				}
				catch (SilentException e)
				{
					DumpEnv.addDebug(e.Message);
				}
				catch (Exception e)
				{
					DumpEnv.addWarning(String.Format("Could no backup template item '{0}' with value '{1}' from templateId '{2}'", item, value, template.id));
					DumpEnv.ignoreException(e);
				}
			}
			template.templateItem = template_items;
		}

		private void fillObjectsByReferencesFromTemplate(Template template, Dictionary<string, string> templateItemsData)
		{
			// get ipPool object from multi dump
			template.ip_pool = getIpPool(templateItemsData);

			template.shared = getSharedValue(templateItemsData);

			template.logrotation = getLogRotation(templateItemsData);

			if (templateItemsData.ContainsKey("aps_bundle_filter_id"))
			{
				ApsBundleDumper apsBundleDumper = new ApsBundleDumper(DumpAgent);
				template.apsBundle = apsBundleDumper.dumpApsBundle(templateItemsData);
				// because we have ApsBundle element it is not TemplateItem
				templateItemsData.Remove("aps_bundle_filter_id");
			}

			PlanItemsDumper planItemsDumper = DumpAgent.DumpersFactory.PlanItemsDumper;
			List<string> planItemNames = planItemsDumper.PlanItemNames;
			List<TemplatePlanItem> planItems = new List<TemplatePlanItem>();
			// Only plan item names present in the data are moved into templatePlanItem, in
			// PlanItemNames order, and each moved key is removed from the dictionary.
			foreach (string itemKey in planItemNames.Where(key => templateItemsData.ContainsKey(key)))
			{
				planItems.Add(new TemplatePlanItem(itemKey, templateItemsData[itemKey]));
				templateItemsData.Remove(itemKey);
			}
			template.templatePlanItem = planItems;
			
			// phpSettingsId is consumed only for domain types. For client and reseller templates
			// it stays in the dictionary and is emitted as a generic item.
			if (template.type == TemplateType.domain || template.type == TemplateType.domainDefault)
			{				
				if (templateItemsData.ContainsKey("phpSettingsId"))
				{
					PhpSettingsDumper phpSettingsDumper = new PhpSettingsDumper(DumpAgent);
					template.phpSettings = phpSettingsDumper.DumpSettings(templateItemsData["phpSettingsId"]);
					templateItemsData.Remove("phpSettingsId");
				}
			}

			try
			{
				// Default DB servers are read only for the domain type, not domainDefault. A
				// failure is reported through onError and the rest of the template is still
				// filled.
				if (template.type == TemplateType.domain)
				{
					template.defualtDbServers = new DefaultDbServersDumper(DumpAgent).getDefaultsWithoutCredentials(templateItemsData);
				}

			}
			catch (Exception e)
			{
				DumpEnv.onError(string.Format("Unable to backup default DB servers for plan {0}", template.name), e);
			}
		}

		/// <summary>
		/// Folds three flags into one "overuse" item. If suspend is False and block is True, the
		/// value depends on notify: notify True gives "not_suspend_notify", otherwise
		/// "not_suspend". Otherwise, if block or notify is present, the result is "block" when
		/// block is True, else "notify" when notify is True, else "normal". Matching is
		/// case-insensitive against "True"/"False", so "true" matches but "1" does not.
		/// </summary>
		private TemplateItem getOveruseItem(TemplateType type, Dictionary<string, string> templateItemsData) 
		{
			try
			{
				TemplateItem overuse;
				if (templateItemsData.ContainsKey("overuse_suspend") && string.Compare(templateItemsData["overuse_suspend"], Boolean.FalseString, StringComparison.OrdinalIgnoreCase) == 0 &&
					templateItemsData.ContainsKey("overuse_block") && string.Compare(templateItemsData["overuse_block"], Boolean.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (templateItemsData.ContainsKey("overuse_notify") && string.Compare(templateItemsData["overuse_notify"], Boolean.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
					{
						overuse = new TemplateItem("not_suspend_notify");
					}
					else
					{
						overuse = new TemplateItem("not_suspend");
					}
					overuse.name = "overuse";
				}
				else if (templateItemsData.ContainsKey("overuse_block") || templateItemsData.ContainsKey("overuse_notify"))
				{
					overuse = new TemplateItem("overuse", string.Empty);
					if (templateItemsData.ContainsKey("overuse_block") && string.Compare(templateItemsData["overuse_block"], Boolean.TrueString.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
					{
						overuse.Value = "block";
					}
					else if (templateItemsData.ContainsKey("overuse_notify") && string.Compare(templateItemsData["overuse_notify"], Boolean.TrueString.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
					{
						overuse.Value = "notify";
					}
					else
					{
						overuse.Value = "normal";
					}
				}
				else
				{
					// Neither block nor notify is present, so no item is produced, even when
					// overuse_suspend exists.
					return null;
				}
				return overuse;
			}
			catch (SilentException e)
			{
				DumpEnv.addDebug(e.Message);
				return null;
			}
			catch (Exception e)
			{
				DumpEnv.addWarning("Could no backup overuse template item'");
				DumpEnv.ignoreException(e);
				return null;
			}
			finally 
			{
				// Runs on every path, including null returns and exceptions, so the three flags
				// never reach the generic item loop.
				templateItemsData.Remove("overuse_suspend");
				templateItemsData.Remove("overuse_block");
				templateItemsData.Remove("overuse_notify");
			}
		}

		private LogRotation getLogRotation(Dictionary<string, string> templateItems)
		{
			if (!templateItems.ContainsKey("logrotation_id"))
			{
				return null;
			}
			string templateLogRotationId = templateItems["logrotation_id"];
			LogRotation logRotation = null;
			// A logrotation_id of "" or "0" means no rotation: no lookup is made and null is
			// returned. The key is still removed.
			if (!string.IsNullOrEmpty(templateLogRotationId) && templateLogRotationId != "0")
			{
				logRotation = DumpAgent.DumpersFactory.LogRotationDumper.getLogRotation(templateLogRotationId);
			}
			templateItems.Remove("logrotation_id");
			return logRotation;
		}

		/// <summary>
		/// A missing tmpl_pool_id returns null without querying. An exception from IPAddress.Parse
		/// propagates to fillTemplateData, which skips the rest of that template's data with a
		/// warning.
		/// </summary>
		private IpPool getIpPool(Dictionary<string, string> templateItems)
		{
			if (!templateItems.ContainsKey("tmpl_pool_id"))
			{
				return null;
			}

			List<Ip> ips = new List<Ip>();
			using (PSASQLRecordSet rs = Db.query(
				"SELECT ip_addresses.`ip_address`, ip_pool.`type` FROM ip_pool " +
				"  LEFT JOIN ip_addresses ON ip_pool.`ip_address_id` = ip_addresses.`id` " +
				"  WHERE ip_pool.`id` = ?",
				templateItems["tmpl_pool_id"]))
			{
				while (rs.next())
				{
					Ip ip = new Ip();
					ip.ipAddress = new CIpAddress(IPAddress.Parse(rs[0]));
					ip.ipType = new IpTypeEntity(rs[1]);
					ips.Add(ip);
				}
			}

			IpPool result = null;
			// A pool id with no rows yields null rather than an empty pool. The key is removed
			// either way once the query completes.
			if (ips.Count > 0)
			{
				result = new IpPool()
				{
					ip = ips
				};
			}
			templateItems.Remove("tmpl_pool_id");
			return result;
		}

		private CBoolean getSharedValue(Dictionary<string, string> templateItems)
		{
			CBoolean result = null;
			if (templateItems.ContainsKey("shared_template"))
			{
				// The raw shared_template string goes to CBoolean with false as the second
				// argument. An absent key leaves shared null.
				result = new CBoolean(templateItems["shared_template"], false);
				templateItems.Remove("shared_template");
			}
			return result;
		}

		/// <summary>
		/// A non-empty php_handler_id emits that id, plus type and version looked up from the
		/// server-wide handler list, and discards the template's own php_handler_type/php_version.
		/// Otherwise the template's own values are emitted. In both cases all three keys leave the
		/// dictionary.
		/// </summary>
		private void addPhpHandlerSettings(TemplateType type, List<TemplateItem> templateItems,
			Dictionary<string, string> templateItemsData)
		{
			// Copy PHP settings from serverphp
			string templatePhpHandlerId = null;
			if (templateItemsData.ContainsKey("php_handler_id"))
			{
				templatePhpHandlerId = templateItemsData["php_handler_id"];
				// remove from template multi dump since it is common template element
				templateItemsData.Remove("php_handler_id");
			}

			if (string.IsNullOrEmpty(templatePhpHandlerId))
			{
				string[] phpNames = { "php_handler_type", "php_version" };
				foreach (var phpName in phpNames)
				{
					if (templateItemsData.ContainsKey(phpName.ToString()))
					{
						string value = templateItemsData[phpName.ToString()];
						// remove from template multi dump since it is common template element
						templateItemsData.Remove(phpName.ToString());
						// An empty value is removed but not emitted. For example, php_version ""
						// produces no php_version item.
						if (string.IsNullOrEmpty(value)) 
						{
							continue; 
						} 
						try
						{
							templateItems.Add(new TemplateItem(phpName, value));
						}
						catch (SilentException e)
						{
							DumpEnv.addDebug(e.Message);
						}
					}
				}
			}
			else 
			{
				templateItemsData.Remove("php_handler_type");
				templateItemsData.Remove("php_version");

				templateItems.Add(new TemplateItem("php_handler_id", templatePhpHandlerId));
				var allHadlersInfo = CommonDumpFunction.GetPhpHandlers(DumpEnv);
				// If the handler id is not in the server list, only the php_handler_id item is
				// emitted.
				if (allHadlersInfo != null && allHadlersInfo.ContainsKey(templatePhpHandlerId)) 
				{
					Dictionary<string, string> handlerInfo = allHadlersInfo[templatePhpHandlerId];
					if(handlerInfo.ContainsKey("type")) templateItems.Add(new TemplateItem("php_handler_type", handlerInfo["type"]));
					if(handlerInfo.ContainsKey("version")) templateItems.Add(new TemplateItem("php_version", handlerInfo["version"]));
				}
			}
		}
	}
}
