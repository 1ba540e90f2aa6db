/*
 * Walks the panel's account tree (admin, resellers, clients, domains) and fills the schema objects
 * of a migration dump, handing each account to a per-type dump object. The admin pass dumps
 * resellers first, then only those clients and domains not already placed under a dumped reseller
 * or client, so nested accounts are not dumped again at top level. Standalone reseller, client and
 * domain dumps get their owner from a lazily built cache of placeholder owner objects keyed by
 * account id, seeded with the admin. The agent also tracks at most one suspended domain and one
 * mail content saver. Resuming a domain waits for the saver first, and a saver must be ended or
 * waited for before another can begin.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using ixvarel.ProfLogger;
using ixvarel;
using psa9dumpagent.Dumpers;
using welratix.idna;
using Action = ixvarel.ProfLogger.Action;

namespace psa9dumpagent
{
	///////////////////////////////////////////////////////////////////////////
	// Psa9DumpAgent
	///////////////////////////////////////////////////////////////////////////
	public sealed class Psa9DumpAgent : PsaDumpagent
	{
		/// <summary>
		/// Returned by getDumpFormat as the type of system the dump is meant to be restored on.
		/// </summary>
		private const string zalnotorFormat = "panel";
	
		/// <summary>
		/// Created on first read of the DumpersFactory property and reused after that.
		/// </summary>
		private DumpersFactory m_dumpersFactory;
		
		/// <summary>
		/// Owner objects keyed by account id; null until the first getTempAccountOwnerObject call,
		/// which seeds it with the admin.
		/// </summary>
		private Dictionary<string, object> m_tempOwners;
		
		// Used in suspendDomain procedure
		private string m_suspendedDomain;
		
		/// <summary>
		/// Set by BeginMailNamesDump and cleared by EndMailNamesDump(false) or
		/// WaitForMailContentSave; non-null means a mail names dump is open or still has to be
		/// waited for.
		/// </summary>
		private MailContentSaver m_mailContentSaver;
		
		public Psa9DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
			: base(dumpEnv, fsCreator)
		{
		}
		
		private DumpersFactory getDumpersFactory()
		{
			return new DumpersFactory(this);
		}
		
		internal DumpersFactory DumpersFactory
		{
			get
			{
				// Lazy creation with no locking: the first access builds a factory bound to this
				// agent, and later accesses return that same instance.
				if (m_dumpersFactory == null)
				{
					m_dumpersFactory = getDumpersFactory();
				}
				return m_dumpersFactory;
			}
		}
	
		///////////////////////////////////////////////////////////////////////
		// Implemented interface methods

		// returns version of dump format against with dump agent works.
		override public string getDumpVersion()
		{
			return "17.9";
		}
		
		// returns type of system for which dump creates.
		// This type is related with system where dump is restored.
		// If this type is different from type of system where dump restoring it cause error situation.
		override public string getDumpFormat()
		{
			return zalnotorFormat;
		}
		
		/// <summary>
		/// Gathers the names of clients already attached to the admin's resellers or directly to
		/// the admin, then returns every client account in the structure not among them, passed
		/// through FilterClients. With a null admin nothing is excluded. Example: clients c1 and c2
		/// exist and c1 sits under reseller r1, so only c2 goes on to filtering.
		/// </summary>
		private List<string> getClientsToDump(Admin admin)
		{
			List<string> usedClients = new List<string>();
			if (admin != null)
			{
				if (admin.resellers != null)
				{
					foreach (Reseller reseller in admin.resellers.reseller)
					{
						if (reseller.clients != null)
						{
							foreach (Client client in reseller.clients.client)
							{
								usedClients.Add(client.name);
							}
						}
					}
				}
				if (admin.clients != null)
				{
					foreach (Client client in admin.clients.client)
					{
						usedClients.Add(client.name);
					}
				}
			}
	
			List <string> toDump = new List<string>();
			// GetAllAccounts also yields non-client accounts, hence the IsClient check.
			foreach (string client in base.DumpEnv.PsaStructure.GetAllAccounts())
			{
				if ((base.DumpEnv.PsaStructure.IsClient(client)) && (!usedClients.Contains(client)))
				{
					toDump.Add(client);
				}
			}
			base.DumpEnv.FilterClients(toDump);
	
			return toDump;
		}
	
		/// <summary>
		/// Excludes domains found in four places: reseller domains, domains of resellers' clients,
		/// domains of the admin's clients and the admin's own domains; every other domain in the
		/// structure is returned after FilterDomains.
		/// </summary>
		private List<string> getDomainsToDump(Admin admin)
		{
			List<string> usedDomains = new List<string>();
			if (admin != null)
			{
				if (admin.resellers != null)
				{
					foreach (Reseller reseller in admin.resellers.reseller)
					{
						if (reseller.domains != null)
						{
							foreach (Domain domain in reseller.domains.domain)
							{
								usedDomains.Add(domain.name);
							}
						}
						if (reseller.clients != null)
						{
							foreach (Client client in reseller.clients.client)
							{
								if (client.domains != null)
								{
									foreach (Domain domain in client.domains.domain)
									{
										usedDomains.Add(domain.name);
									}
								}
							}
						}
					}
				}
				if (admin.clients != null)
				{
					foreach (Client client in admin.clients.client)
					{
						if (client.domains != null)
						{
							foreach (Domain domain in client.domains.domain)
							{
								usedDomains.Add(domain.name);
							}
						}
					}
				}
				
				if (admin.domains != null)
				{
					foreach (Domain domain in admin.domains.domain)
					{
						usedDomains.Add(domain.name);
					}
				}
			}
	
			List<string> toDump = new List<string>();
			foreach (string name in base.DumpEnv.PsaStructure.GetAllDomains())
			{
				if (!usedDomains.Contains(name))
				{
					toDump.Add(name);
				}
			}
			base.DumpEnv.FilterDomains(toDump);
	
			return toDump;
		}
	
		/// <summary>
		/// Order matters: resellers are attached to admin before getClientsToDump reads
		/// admin.resellers, and clients before getDomainsToDump reads admin.clients, so reordering
		/// would dump nested accounts a second time. Each list is assigned only when non-empty, so
		/// an empty category leaves the admin field as it was.
		/// </summary>
		public override void dumpAdmin(Admin admin)
		{
			base.DumpEnv.CheckProgramTerminated();
			
			// Paired with EndAccount in the finally block, so the account is closed even when a
			// step throws.
			base.DumpEnv.BeginAccount("admin");
			try
			{
				// The admin path is registered before any child account is dumped under it.
				base.FsCreator.RegistryAdminObjectPath(admin, string.Empty);
	
				List<string> usedResellers = new List<string>();
				usedResellers.AddRange(base.DumpEnv.PsaStructure.GetResellers());
				base.DumpEnv.FilterReselers(usedResellers);
				List<Reseller> reselersList = doDumpResellers(usedResellers.ToArray(), admin);
				if (reselersList.Count > 0)
				{
					admin.resellers = new Resellers();
					admin.resellers.reseller = reselersList;
				}
					
				List<string> clientsToDump = getClientsToDump(admin);
				List<Client> clientsList = doDumpClients(clientsToDump.ToArray(), admin);
				if (clientsList.Count > 0)
				{
					admin.clients = new Clients();
					admin.clients.client = clientsList;
				}
				
				List<string> domainsToDump = getDomainsToDump(admin);
				List<Domain> domainsList = doDumpDomains(domainsToDump.ToArray(), admin, admin);
				if (domainsList.Count > 0)
				{
					admin.domains = new Domains();
					admin.domains.domain = domainsList;
				}
			}
			finally
			{
				base.DumpEnv.EndAccount("admin");
			}
		}
	
		// dump resellers based on their logins and returns array with objects representing  
		// each of dumped resellers
		public override List<Reseller> dumpResellers(string[] resellerLogins)
		{
			// Every reseller is dumped with the cached admin placeholder as its owner.
			List<string> usedResellers = new List<string>(resellerLogins);
			base.DumpEnv.FilterReselers(usedResellers);
			return doDumpResellers(usedResellers.ToArray(), getTempAccountOwnerObject(null));
		}
	
		// dump all clients that have login contained in array clientLogins 
		// and returns list objects to representing them
		public override List<Client> dumpClients(string[] clientLogins)
		{
			List<string> usedClients = new List<string>(clientLogins);
			// Each client gets its own owner from its parent account id. A failing client is
			// logged as a warning and skipped. Unlike doDumpClients, no Action is opened per
			// client.
			base.DumpEnv.FilterClients(usedClients);	// filter requested subset of clients
	
			List<Client> clientsList = new List<Client>();
			foreach (string clientLogin in usedClients)
			{
				try
				{
					Client client = new Client(base.DumpEnv.PsaStructure.GetAccountId(clientLogin),
											   clientLogin,
											   base.DumpEnv.PsaStructure.GetAccountGuid(clientLogin));
											   
					dumpClient(client, getTempAccountOwnerObject(base.DumpEnv.PsaStructure.GetAccountParentId(clientLogin)));
					clientsList.Add(client);
				}
				catch(Exception e)
				{
					base.DumpEnv.addDebug(string.Format("Cannot backup client '{0}'", clientLogin), e.ToString());
					base.DumpEnv.addWarning(string.Format("Cannot backup client '{0}'", clientLogin), e.Message);
				}
			}
			return clientsList;
		}

		// dump domain which name is in array domainNames and return 
		// list of objects to corresponds to this domain
		public override List<Domain> dumpDomains(string[] domainNames, IDomainOwner schemaOwner)
		{
			List<string> usedDomains = new List<string>(domainNames);
			base.DumpEnv.FilterDomains(usedDomains);
	
			List<Domain> domainsList = new List<Domain>();
			foreach (string domainName in usedDomains)
			{
				try
				{
					Domain domain = new Domain(base.DumpEnv.PsaStructure.GetDomainId(domainName),
											   domainName,
											   base.DumpEnv.PsaStructure.GetDomainAscName(domainName),
											   base.DumpEnv.PsaStructure.GetDomainGuid(domainName),
											   schemaOwner
											  );
											   
					// The owner is resolved from the domain's owner id, not from schemaOwner,
					// which only goes into the Domain object.
					dumpDomain(domain, getTempAccountOwnerObject(base.DumpEnv.PsaStructure.GetDomainOwnerId(domainName)));
					domainsList.Add(domain);
				}
				catch (BUFatalException)
				{
					throw;
				}				
				catch(Exception e)
				{
					base.DumpEnv.addWarning(string.Format("Cannot backup domain '{0}'", domainName), e.Message);
					base.DumpEnv.addDebug(e.ToString());          
				}
			}
			return domainsList;
		}

		ServerDumpObject getServerDumpObject(Admin admin, Server server)
		{
			return new ServerDumpObject(this, admin, server);
		}

		ServerInfoDumpObject getServerInfoDumpObject(Admin admin, DumpInfo dumpInfo)
		{
			return new ServerInfoDumpObject(this, admin, dumpInfo);
		}

	
		Admin getAdminObject(MigrationDump dump)
		{
			// Falls back to the cached admin placeholder when the dump has no admin yet.
			return dump.admin ?? (Admin) getTempAccountOwnerObject(null);
		}
		
		// dump server level settings, such as db users, mails, path to other config files
		// and store it to schema object
		public override void dumpServerSettings(MigrationDump dump)
		{
			Admin adminOwner = getAdminObject(dump);
			try {
				// Runs only when server info dumping is enabled; otherwise dump.server is left
				// untouched.
				if (base.DumpEnv.Params.m_dumpServerInfo) {
					Server serverSettings = new Server();
					FsCreator.RegistryServerObjectPath(serverSettings, String.Empty);
					this.getServerDumpObject(adminOwner, serverSettings).dump();
					dump.server = serverSettings;
				}
			} catch (Exception e) {
				base.DumpEnv.addDebug("Unable to dump server settings.", e.ToString());
				base.DumpEnv.addWarning("Unable to dump server settings. Server element will be empty", e.Message);
				dump.server = new Server();
			}
		}

		public override void dumpServerInfo(MigrationDump dump)
		{
			Admin adminOwner = getAdminObject(dump);
			try {
				DumpInfo info = new DumpInfo();
				getServerInfoDumpObject(adminOwner, info).dump();
				dump.DumpInfo = info;
			} catch (Exception e) {
				base.DumpEnv.addDebug("Unable to dump server info.", e.ToString());
				base.DumpEnv.addWarning("Unable to dump server info.", e.Message);
			}
		}

		private List<Reseller> doDumpResellers(string[] resellerLogins, object owner)
		{
			List<Reseller> resellersList = new List<Reseller>();
			foreach (string resellerLogin in resellerLogins)
			{
				// One Action is opened per reseller and disposed when its iteration ends, even if
				// the dump throws.
				using (new Action(ActionType.Reseller, null, resellerLogin))
				{
					try
					{
						Reseller reseller = new Reseller(base.DumpEnv.PsaStructure.GetAccountId(resellerLogin),
														 resellerLogin,
														 base.DumpEnv.PsaStructure.GetAccountGuid(resellerLogin));
													 
						dumpReseller(reseller, owner);
						resellersList.Add(reseller);
					}
					catch(Exception e)
					{
						base.DumpEnv.addDebug(string.Format("Cannot backup reseller '{0}'", resellerLogin), e.ToString());
						base.DumpEnv.addWarning(string.Format("Cannot backup reseller '{0}'", resellerLogin), e.Message);      
					}
				}
			}
			return resellersList;
		}

		internal List<Client> doDumpClients(string[] clientLogins, object owner)
		{
			List<Client> clientsList = new List<Client>();
			foreach (string clientLogin in clientLogins)
			{
				using (new Action(ActionType.Client, null, clientLogin))
				{
					try
					{
						Client client = new Client(base.DumpEnv.PsaStructure.GetAccountId(clientLogin),
												   clientLogin,
												   base.DumpEnv.PsaStructure.GetAccountGuid(clientLogin));
												   
						dumpClient(client, owner);
						clientsList.Add(client);
					}
					catch(Exception e)
					{
						base.DumpEnv.addDebug(string.Format("Cannot backup client '{0}'", clientLogin), e.ToString());
						base.DumpEnv.addWarning(string.Format("Cannot backup client '{0}'", clientLogin), e.Message);      
					}
				}
			}
			return clientsList;
		}

		internal List<Domain> doDumpDomains(string[] domainNames, object owner, IDomainOwner schemaOwner)
		{
			List<Domain> domainsList = new List<Domain>();
			foreach (string domainName in domainNames)
			{
				using (new Action(ActionType.Domain, null, domainName))
				{
					try
					{
						Domain domain = new Domain(base.DumpEnv.PsaStructure.GetDomainId(domainName),
												   domainName,
												   base.DumpEnv.PsaStructure.GetDomainAscName(domainName),
												   base.DumpEnv.PsaStructure.GetDomainGuid(domainName),
												   schemaOwner
												  );
												  
						dumpDomain(domain, owner);
						domainsList.Add(domain);
					}
					catch (BUFatalException)
					{
						// Fatal errors propagate and stop the domain loop; other errors skip only
						// the current domain.
						throw;
					}				
					catch(Exception e)
					{
						base.DumpEnv.addWarning(string.Format("Cannot backup domain '{0}'", domainName), e.Message);
						base.DumpEnv.addDebug(e.ToString());          
					}
				}
			}
			return domainsList;
		}

		/// <summary>
		/// Resolves an account id to an owner object. A null id returns the admin; a cached id
		/// returns the cached object; an unknown name logs an error and returns the admin. A
		/// reseller is created and registered under the admin. A client is created, its parent
		/// resolved recursively, then registered under that parent. Any other account type throws
		/// BUException. Example: for client c1 whose parent is reseller r1, the first call caches
		/// c1, recurses to create r1 under admin, then registers c1 under r1.
		/// </summary>
		internal object getTempAccountOwnerObject(string accountId)
		{
			if (m_tempOwners == null)
			{
				m_tempOwners = new Dictionary<string, object>();
				// save admin object
				Admin admin = new Admin(base.DumpEnv.PsaStructure.GetAdminId(),
										base.DumpEnv.PsaStructure.GetAdminGuid(),
										base.DumpEnv.PsaStructure.GetAdminName());
										
				// The admin is stored under its own id, so null lookups and lookups by the admin
				// id return the same object.
				m_tempOwners.Add(base.DumpEnv.PsaStructure.GetAdminId(), admin);
				base.FsCreator.RegistryAdminObjectPath(admin, string.Empty);
			}
			
			if (accountId == null) return m_tempOwners[base.DumpEnv.PsaStructure.GetAdminId()];

			if (m_tempOwners.ContainsKey(accountId))
    		{
    			return m_tempOwners[accountId];
    		}
    		
    		string accountName = base.DumpEnv.PsaStructure.GetAccountNameFromId(accountId);
			if (String.IsNullOrEmpty(accountName))
			{
				base.DumpEnv.addError("Could not found name from account id ", accountId);
				return getTempAccountOwnerObject(null);
			}

    		
			if (base.DumpEnv.PsaStructure.IsAdmin(accountName))
			{
				return getTempAccountOwnerObject(null);
			}
			else if (base.DumpEnv.PsaStructure.IsReseller(accountName))
			{
				Reseller reseller = new Reseller(base.DumpEnv.PsaStructure.GetAccountId(accountName), accountName, base.DumpEnv.PsaStructure.GetAccountGuid(accountName));
				// Cached before its path is registered, so repeat lookups for this id return this
				// same object.
				m_tempOwners.Add(accountId, reseller);
				
				base.FsCreator.RegistryResellerObjectPath(reseller, getTempAccountOwnerObject(null));
				return reseller;
			}
			else if (base.DumpEnv.PsaStructure.IsClient(accountName))
			{
				Client client = new Client(base.DumpEnv.PsaStructure.GetAccountId(accountName), accountName, base.DumpEnv.PsaStructure.GetAccountGuid(accountName));
				// Cached before the parent is resolved, so the recursive call cannot create this
				// client twice.
				m_tempOwners.Add(accountId, client);
				
				object reseller = getTempAccountOwnerObject(base.DumpEnv.PsaStructure.GetAccountParentId(accountName));
				
				base.FsCreator.RegistryClientObjectPath(client, reseller);
				return client;
			}
			else
			{
				throw new BUException(string.Format("Could not determine object owner for '{0}'!", accountName));
			}
		}

		/// <summary>
		/// Checks for termination, then passes the reseller's filtered client and domain names to
		/// its dump object.
		/// </summary>
		private void dumpReseller(Reseller reseller, object owner)
		{
			base.DumpEnv.CheckProgramTerminated();
			
			List<string> usedClients = new List<string>(base.DumpEnv.PsaStructure.GetClients(reseller.name));
			base.DumpEnv.FilterClients(usedClients);
			
			List<string> usedDomains = new List<string>(base.DumpEnv.PsaStructure.GetDomains(reseller.name));
			base.DumpEnv.FilterDomains(usedDomains);
			
			this.getPSAResellerObject(owner, reseller, usedClients, usedDomains).dump();
		}

		PSAResellerObject getPSAResellerObject(object owner, Reseller reseller, List<string> clients, List<string> domains)
		{
			return new PSAResellerObject(this, owner, reseller, clients.ToArray(), domains.ToArray());
		}

		/// <summary>
		/// Checks for termination, then passes the client's filtered domain names to its dump
		/// object.
		/// </summary>
		private void dumpClient(Client client, object owner)
		{
			base.DumpEnv.CheckProgramTerminated();
			
			List<string> usedDomains = new List<string>(base.DumpEnv.PsaStructure.GetDomains(client.name));
			base.DumpEnv.FilterDomains(usedDomains);
	
			this.getPSAClientObject(owner, client, usedDomains).dump();
	
		}

		PSAClientObject getPSAClientObject(object owner, Client client, List<string> domains)
		{
			return new PSAClientObject(this, owner, client, domains.ToArray());
		}

		void dumpDomain(Domain domain, object owner)
		{
			base.DumpEnv.CheckProgramTerminated();
			
			new PSADomainObject(this, owner, domain).dump();
		}

		/// <summary>
		/// Resumes any earlier suspended domain first, so at most one domain is tracked as
		/// suspended.
		/// </summary>
		public override void suspendDomain(string domainName)
		{
			unsuspendDomain();
			
			base.DumpEnv.addDebug(String.Format("Suspend domain '{0}'", domainName));
			
			try
			{
				// Runs the suspend handler with the domain name converted to ASCII by Idn and the
				// session path, each escaped as a command argument.
				base.DumpEnv.execPhpUtil(ExecUtils.escapeCmdArgument(System.IO.Path.Combine(CommonEnv.RootDir, @"admin/plib/backup/suspend_handler/SuspendHandlerRunner.php")), @"suspend " + ExecUtils.escapeCmdArgument(Idn.ToAscii(domainName))+ " " + ExecUtils.escapeCmdArgument(base.DumpEnv.Params.m_sessionPath));
			
				// Recorded only after the handler succeeds; a failure is logged as non-fatal and
				// nothing is tracked.
				m_suspendedDomain = domainName;
			}
			catch(Exception ex)
			{
				base.DumpEnv.addError(String.Format("Cannot suspend domain '{0}'. This is not fatal error!", domainName), ex);
			}
		}

		public override void unsuspendDomain()
		{
			if (m_suspendedDomain != null)
			{
				// Pending mail content saving is waited for and cleaned up before the domain is
				// resumed.
				WaitForMailContentSave();
				
				base.DumpEnv.addDebug(String.Format("Resume domain '{0}'", m_suspendedDomain));
				
				try
				{
					base.DumpEnv.execPhpUtil(ExecUtils.escapeCmdArgument(System.IO.Path.Combine(CommonEnv.RootDir, @"admin/plib/backup/suspend_handler/SuspendHandlerRunner.php")), @"unsuspend " + ExecUtils.escapeCmdArgument(Idn.ToAscii(m_suspendedDomain))+ " " + ExecUtils.escapeCmdArgument(base.DumpEnv.Params.m_sessionPath));
				}
				catch(Exception ex)
				{
					base.DumpEnv.addError(String.Format("Cannot resume domain '{0}'. The domain '{0}' may be inaccessible after backup. Please, resume it manually!", m_suspendedDomain), ex);
				}
				
				// Cleared even when resuming failed, so the same domain is not retried by later
				// calls.
				m_suspendedDomain = null;
			}
		}

		public MailContentSaver MailContentSaver
		{
			get
			{
				return m_mailContentSaver;
			}
		}

		/// <summary>
		/// Only one saver may exist at a time. A failing constructor is rethrown as BUException
		/// with the original as inner exception.
		/// </summary>
		internal void BeginMailNamesDump(Mailsystem mailSystem, Site domain, Site webspace)
		{
			if (m_mailContentSaver != null)
			{
				throw new BUException("Mail names dump already started!");
			}
			
			try
			{
				m_mailContentSaver = new MailContentSaver(base.DumpEnv.Params.m_sessionPath, base.DumpEnv, base.CreateContentBuilder(), mailSystem, domain, webspace);
			}
			catch(Exception ex)
			{
				throw new BUException(String.Format("Cannot create mail content saver [{0}]!", ex.Message), ex);
			}
		}

		/// <summary>
		/// Throws if no saver was begun or it already ran. Commit starts it incrementally and keeps
		/// it until WaitForMailContentSave. Otherwise it is cleaned and cleared at once.
		/// </summary>
		internal void EndMailNamesDump(bool Commit)
		{
			if (m_mailContentSaver == null)
			{
				throw new BUException("Mail names dump have not been started!");
			}
			
			if (m_mailContentSaver.Runned)
			{
				throw new BUException("Mail names dump have already runned!");
			}
			
			if (Commit)
			{
				m_mailContentSaver.RunIncrementally();
			}
			else
			{
				m_mailContentSaver.Clean();
				m_mailContentSaver = null;
			}
		}

		/// <summary>
		/// Waits for a running saver, then cleans and clears it. In InAutoRepeatMode a saver that
		/// was never run throws before cleanup, so it stays set.
		/// </summary>
		public override void WaitForMailContentSave()
		{
			if (m_mailContentSaver != null)
			{
				if (m_mailContentSaver.Runned)
				{
					m_mailContentSaver.WaitFor();
				}
				
				if ((base.DumpEnv.Params.m_dumpMailContentMode == DumpMailContentMode.InAutoRepeatMode) && (!m_mailContentSaver.RunCalled))
				{
					throw new BUException("Mail content have not been runned!");
				}
				
				m_mailContentSaver.Clean();
				
				m_mailContentSaver = null;
			}
		}
	}
}
