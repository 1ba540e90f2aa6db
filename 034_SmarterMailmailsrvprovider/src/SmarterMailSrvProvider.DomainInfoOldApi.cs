/*
 * Invokes GetDomainsData on the given type by reflection and turns each row of its Domain table
 * into an SmDomainInfo built from the row's name and directory.
 */
using MailMsgMigrMng;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;

namespace SmarterMailmailsrvprovider
{
	public sealed partial class SmarterMailSrvProvider : MailSrvProvider
	{
		private List<SmDomainInfo> loadDomainInfoOldApi(Type DomainDs)
		{
            // The result is dynamic, so the Domain table, Count, indexer and row columns are all
            // bound at run time.
            dynamic domainDataSet = DomainDs.InvokeMember("GetDomainsData", BindingFlags.InvokeMethod, null, DomainDs, null);
			if (domainDataSet != null)
			{
				var ret = new List<SmDomainInfo>();
				dynamic dataTable = domainDataSet.Domain;
				if (dataTable == null)
				{
					MailLogger.Debug( "Domain Table is null. LoadDomainInfo Failed!");
					// A missing table gives an empty list, while a missing data set gives null.
					return ret;
				}
				for (var i = 0; i < dataTable.Count; i++)
				{
					dynamic dataRow = dataTable[i];
					if (dataRow == null)
					{
						MailLogger.Debug(string.Format("Get Row[{0}] failed!", i));
						// Null rows are skipped, so the list can be shorter than Count.
						continue;
					}
					ret.Add(new SmDomainInfo(dataRow.name, dataRow.directory));
				}
				return ret;
			}
			MailLogger.Debug( "GetDomainsData is null. LoadDomainInfo Failed!");
			return null;
		}
	}
}
