/*
 * Adapts the dump environment to a Psa9Structure-backed panel. It creates that structure through a
 * Psa9DumpAgent, resolves web and cgi-bin directories, validates the domains chosen for a dump,
 * estimates backup size from the disk_usage table, and picks the root object whose info XML names
 * the backup. getPsaStructure calls Init before returning the structure, and every lookup here
 * goes through the PsaStructure property, which casts the base structure back to Psa9Structure.
 * SelectDomains rewrites m_params.Domains with the accepted names and reports the rejected ones as
 * informational errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using psadumpagent;
using psadumpschema;

namespace psa9dumpagent
{
	public class PsaDumpEnv : DumpEnv
	{
		public PsaDumpEnv(DumpParams _params)
			: base(_params) { }

		/// <summary>
		/// Casting is only valid because getPsaStructure below is what builds the base structure;
		/// any other structure type would throw InvalidCastException here.
		/// </summary>
		private Psa9Structure PsaStructure
		{
			get { return (Psa9Structure)base.PsaStructure; }
		}

		protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
		{
			return new Psa9DumpAgent(this, fsCreator);
		}

		protected override PsaStructure getPsaStructure()
		{
			// The structure gets its own agent, built with a fresh file-name creator, and Init
			// must run before any lookup is made through it.
			Psa9Structure retval = new Psa9Structure((Psa9DumpAgent)getPsaDumpagent(getFileStructureCreator()));
			retval.Init();
			return retval;
		}

		public override string GetDomainWwwRootDir(string domainName)
		{
			return PsaStructure.GetSiteWwwRoot(domainName);
		}

		public override string getSubDomainWwwRootDir(string domainName, string subDomainName)
		{
			if (string.IsNullOrEmpty(subDomainName))
				throw new ArgumentException("Subdomain name is null or empty string", "subDomainName");
			// domainName is not used; the subdomain is resolved as a site of its own, by its name
			// alone.
			return PsaStructure.GetSiteWwwRoot(subDomainName);
		}

		public override string GetDomainCgiBinDir(string domainName)
		{
			// A null webspace falls back to the domain's own name, so a domain without a
			// subscription still gets its own cgi-bin directory.
			string subscription = PsaStructure.GetSiteWebspace(domainName);
			return base.GetDomainCgiBinDir(subscription ?? domainName);
		}

		public override void SelectDomains(string[] domains)
		{
			// The selection is rebuilt from scratch, and a null or empty argument selects every
			// domain the structure lists.
			m_params.Domains.Clear();
			if (domains == null || domains.Length == 0)
			{
				m_params.Domains.AddRange(PsaStructure.GetAllDomains());
				return;
			}

			List<string> allDomains = new List<string>();
			allDomains.AddRange(PsaStructure.GetAllDomains());

			List<string> notFoundDomains = new List<string>();
			Dictionary<string, string> additionalDomains = new Dictionary<string, string>();

			foreach (string domain in domains)
			{
				try
				{
					if (PsaStructure.GetDomainId(domain) != null)
					{
						// A domain with an id that is missing from GetAllDomains is not selected;
						// it is recorded with its webspace so the message below can name the
						// subscription it is backed up with.
						if (!allDomains.Contains(domain))
							additionalDomains[domain] = PsaStructure.GetSiteWebspace(domain);
						else
							m_params.Domains.Add(domain);
					}
					else
						notFoundDomains.Add(domain);
				}
				catch (Exception e)
				{
					// A lookup that throws is treated like an unknown name, so one bad entry does
					// not stop the remaining domains from being checked.
					ignoreException(e);
					notFoundDomains.Add(domain);
				}
			}
			if (notFoundDomains.Count > 0)
				onError(new InformationalException("The following domains were not found on the host: " + string.Join(",", notFoundDomains.ToArray())));
			if (additionalDomains.Count > 0)
			{
				StringBuilder additionalDomainsString = new StringBuilder();
				additionalDomainsString.AppendFormat("The following domains are additional domains: {0}.", string.Join(", ", new List<string>(additionalDomains.Keys).ToArray()));
				additionalDomainsString.AppendLine();
				additionalDomainsString.AppendLine("Backups of specified domains will be included in backups of their subscriptions.");
				foreach (string additionalDomainName in additionalDomains.Keys)
				{
					additionalDomainsString.AppendFormat("Domain {0} will be backed up with subscription {1}.", additionalDomainName, additionalDomains[additionalDomainName]);
					additionalDomainsString.AppendLine();
				}
				onError(new InformationalException(additionalDomainsString.ToString()));
			}
		}

		public override Tuple<ulong, ulong> CalculateBackupSize(bool incrementalBackup, bool backupToFtp)
		{
			if (ConfigurationOnly)
				return Tuple.Create<ulong, ulong>(0, 0);
			ulong size = 0;
			ulong uncompressedSize = 0;
			try
			{
				List<string> fieldsList = new List<string>();
				// Mail and web columns are skipped for incremental backups, but database columns
				// are not; for example, an incremental run with no Only flag queries just
				// mysql_dbases and mssql_dbases.
				if (!OnlyHosting && !OnlyDatabase && !incrementalBackup)
				{
					fieldsList.Add("mailboxes");
					fieldsList.Add("maillists");
				}
				if (!OnlyHosting && !OnlyMail)
				{
					fieldsList.Add("mysql_dbases");
					fieldsList.Add("mssql_dbases");
				}
				if (!OnlyDatabase && !OnlyMail && !incrementalBackup)
				{
					fieldsList.Add("httpdocs");
					fieldsList.Add("httpsdocs");
					fieldsList.Add("subdomains");
					fieldsList.Add("web_users");
					fieldsList.Add("anonftp");
				}
				if (fieldsList.Count == 0)
					return Tuple.Create<ulong, ulong>(0, 0);
				// For FTP, GREATEST returns one value per domain, and size becomes the largest of
				// those across domains (columns 10 and 40 on one domain and 25 on another give
				// 40); otherwise size sums every column of every domain.
				string query = string.Format(backupToFtp ? ("SELECT GREATEST({0}) FROM disk_usage WHERE dom_id = ?") : ("SELECT {0} FROM disk_usage WHERE dom_id = ?"), string.Join(", ", fieldsList));
				string queryUncompressed = string.Format("SELECT {0} FROM disk_usage WHERE dom_id = ?", string.Join(", ", fieldsList));
				foreach (string domainName in getDomainsListForBackupSizeCalculatioin())
				{
					try
					{
						using (PSASQLRecordSet recordSet = db.query(query, PsaStructure.GetDomainId(domainName)))
						{
							if (recordSet.next())
							{
								if (backupToFtp)
									size = Math.Max(size, Convert.ToUInt64(recordSet[0]));
								else
								{
									foreach (string field in fieldsList)
									{
										try
										{
											// A column that fails to convert is logged and
											// skipped, so the remaining columns still count toward
											// the total.
											size += Convert.ToUInt64(recordSet[field]);
										}
										catch (Exception exception)
										{
											addDebug(string.Format("Unable to parse content of psa.disk_usage.{0} for domain {1}", field, domainName), exception.ToString());
										}
									}
								}
							}
						}
					}
					catch (Exception exception)
					{
						addDebug(string.Format("Unable to get disk usage data for domain {0}", domainName), exception.ToString());
					}

					// The uncompressed query runs separately and always sums, so its total still
					// fills when the first query failed for this domain.
					try
					{
						using (PSASQLRecordSet recordSet = db.query(queryUncompressed, PsaStructure.GetDomainId(domainName)))
						{
							if (recordSet.next())
							{
								foreach (string field in fieldsList)
								{
									try
									{
										uncompressedSize += Convert.ToUInt64(recordSet[field]);
									}
									catch (Exception exception)
									{
										addDebug(string.Format("Unable to parse content of psa.disk_usage.{0} for domain {1}", field, domainName), exception.ToString());
									}
								}
							}
						}
					}
					catch (Exception exception)
					{
						addDebug(string.Format("Unable to get disk usage data for domain {0}", domainName), exception.ToString());
					}
				}
			}
			catch (Exception exception)
			{
				// An outer failure only adds a warning; whatever totals were accumulated before it
				// are still returned.
				addWarning(string.Format("Unable to get disk usage data"), exception.ToString());
			}
			return Tuple.Create<ulong, ulong>(size, uncompressedSize);
		}

		private List<string> getDomainsListForBackupSizeCalculatioin()
		{
			List<string> domainsList = new List<string>();
			// An admin or full dump sizes every domain; otherwise the list joins the domains of
			// filtered resellers and their filtered clients, then explicit clients and explicit
			// domains.
			if (Params.DumpAll || Params.m_dumpAdminInfo)
				domainsList.AddRange(PsaStructure.GetAllDomains());
			else
			{
				if (Params.Resellers != null)
				{
					List<string> resellers = new List<string>(Params.Resellers);
					FilterReselers(resellers);

					foreach (string resellerName in resellers)
					{
						domainsList.AddRange(PsaStructure.GetDomains(resellerName));
						List<string> resellerClients = new List<string>(PsaStructure.GetClients(resellerName));
						FilterClients(resellerClients);
						foreach (string clientName in resellerClients)
						{
							domainsList.AddRange(PsaStructure.GetDomains(clientName));
						}
					}
				}

				if (Params.Clients != null)
				{
					List<string> clients = new List<string>(Params.Clients);
					FilterClients(clients);

					foreach (string clientName in clients)
					{
						domainsList.AddRange(PsaStructure.GetDomains(clientName));
					}
				}

				if (Params.Domains != null)
					domainsList.AddRange(Params.Domains);

				// Duplicates are dropped while keeping first-seen order, so a domain reached both
				// through its client and explicitly is counted once.
				List<string> tmp = new List<string>();
				foreach(string domain in domainsList)
				{
					if(!tmp.Contains(domain))
						tmp.Add(domain);
				}
				domainsList = tmp;
			}

			return domainsList;
		}

		protected override string getReconfigureWebSiteMessage(string webSiteName)
		{
			return string.Format("The site may be absent in IIS. Try to repair the site by command 'repair --reconfigure-web-site -web-site-name {0}' and repeat the operation.", webSiteName);
		}

		protected override bool getSecurePasswordsMode()
		{
			using (PSASQLRecordSet recordSet = db.query("SELECT `val` FROM misc WHERE `param` = 'secure_passwords'"))
			{
				// Secure mode needs a first row whose val equals "true", ignoring case; a missing
				// row counts as false.
				return recordSet.next() && string.Compare(recordSet[0], "true", StringComparison.OrdinalIgnoreCase) == 0;
			}
		}

		public override void CreateDumpIndex(string infoDir, string infoFile, FileNameStructureCreator.IndexData indexData)
		{
			// A null index or one with no paths writes nothing to the repository.
			if (indexData == null || indexData.pathName.Count < 1)
				return;
			// Each entry's Value and Key are passed to the repository in that order, with the same
			// info directory and file for all.
			foreach (KeyValuePair<string, string> pathNameEntry in indexData.pathName)
				Repository.AddContentIndexFileToRepository(pathNameEntry.Value, pathNameEntry.Key, infoDir, infoFile);
		}

		public override string getBackupMainXmlFilename()
		{
			FileNameStructureCreator fsCreator = getFileStructureCreator();
			object objectRoot;
			// Admin or full dump wins; then exactly one reseller, one client, or one domain in
			// that order; more than one of a kind, or none, falls back to the admin root.
			if (Params.m_dumpAdminInfo || m_params.DumpAll)
			{
				objectRoot = new Admin(PsaStructure.GetAdminId(), PsaStructure.GetAdminGuid(), PsaStructure.GetAdminName());
				fsCreator.RegistryAdminObjectPath(objectRoot as Admin, string.Empty);
			}
			else if (m_params.m_resellers != null && m_params.m_resellers.Count == 1)
			{
				string reseller = m_params.m_resellers[0];
				objectRoot = new Reseller(PsaStructure.GetAccountId(reseller), reseller, PsaStructure.GetAccountGuid(reseller));
				// The temporary agent shares fsCreator, so the owner object it returns is
				// registered in the same path structure; a reseller's owner is requested with a
				// null id.
				fsCreator.RegistryResellerObjectPath(objectRoot as Reseller, (new Psa9DumpAgent(this, fsCreator)).getTempAccountOwnerObject(null));
			}
			else if (m_params.m_clients != null && m_params.m_clients.Count == 1)
			{
				string client = m_params.m_clients[0];
				objectRoot = new Client(PsaStructure.GetAccountId(client), client, PsaStructure.GetAccountGuid(client));
				// A client's owner is built from the account's parent id.
				fsCreator.RegistryClientObjectPath(objectRoot as Client, (new Psa9DumpAgent(this, fsCreator)).getTempAccountOwnerObject(PsaStructure.GetAccountParentId(client)));
			}
			else if (m_params.m_domains != null && m_params.m_domains.Count == 1)
			{
				string domain = m_params.m_domains[0];
				objectRoot = new Domain(PsaStructure.GetDomainId(domain), domain, PsaStructure.GetDomainAscName(domain), PsaStructure.GetDomainGuid(domain), MigrationDump);
				// A domain's owner is built from its owner id, and the domain object also carries
				// MigrationDump.
				fsCreator.RegistryDomainObjectPath(objectRoot as Domain, (new Psa9DumpAgent(this, fsCreator)).getTempAccountOwnerObject(PsaStructure.GetDomainOwnerId(domain)));
			}
			else
			{
				objectRoot = new Admin(PsaStructure.GetAdminId(), PsaStructure.GetAdminGuid(), PsaStructure.GetAdminName());
				fsCreator.RegistryAdminObjectPath(objectRoot as Admin, string.Empty);
			}
			// The name is derived from the path just registered for objectRoot, which is why
			// registration has to come first.
			return fsCreator.GetObjectContentFileName(objectRoot, "info", ".xml", true);
		}
	}
}
