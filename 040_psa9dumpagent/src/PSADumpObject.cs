/*
 * Base class for objects that turn hosting-panel records into backup schema objects. Each subclass
 * implements dump() and uses the helpers here to read database rows and build statuses, limits,
 * permissions, contact cards, certificates, databases and traffic. Databases pass through
 * doDumpDatabase, then dumpDatabase, then dumpDatabaseContent. Database server lookups come from
 * static caches that are loaded on first use and shared by every instance. A per-instance map
 * keeps the same database's content from being dumped twice. getAndEmbedData runs the helper
 * utility, removes failed sections from its XML, then uses reflection to attach the remaining
 * elements to the target object. Most per-row problems are logged as warnings or debug messages
 * and skipped, so one bad record does not stop the dump.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

using ixvarel;
using psacommon;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
	abstract class PSADumpObject: Dumpers.Dumper
	{
		/// <summary>
		/// Set once by the constructor; getOwnerGuid reads it to find the owner's guid.
		/// </summary>
		private object m_owner;

		/// <summary>
		/// Parameter-name keys for subclasses; this class reads none of them.
		/// </summary>
		protected const string PARAM_MAX_BUTTON_LEN = "max_button_length";
		protected const string PARAM_DISABLE_LOCK_SCREEN = "disable_lock_screen";
		protected const string PARAM_PERM_ID = "perm_id";
		protected const string PARAM_MULTIPLY_LOGIN = "multiply_login";
		protected const string PARAM_DECOMPOSITIONRULE = "DecompositionRule";
		protected const string PARAM_LOCALE = "locale";
		protected const string PARAM_ERRORDOCS = "apacheErrorDocs";
		protected const string PARAM_WU_SCRIPT = "wu_script";
		protected const string PARAM_LOGROTATION_ID = "logrotation_id";
		protected const string PARAM_STAT_TTL = "stat_ttl";
		protected const string PARAM_DOMAIN_KEYS_SIGN ="domain_keys_sign";
		protected const string PARAM_DOMAIN_KEY = "domain_key";
		protected const string PARAM_DOMAIN_KEY_PUBLIC = "domain_key_public";
		protected const string PARAM_NONEXISTS_MAIL = "nonexist_mail";
		protected const string PARAM_CATCH_ADR = "catch_addr";
		protected const string PARAM_BOUNCE_MESS = "bounce_mess";
		protected const string PARAM_CATCH_MODE = "catch_mode";
		protected const string PARAM_CATCH_IP = "catch_ip";
		protected const string PARAM_WEBMAIL_TYPE = "webmail_type";
		protected const string PARAM_IIS_APP_POOL = "iis_app_pool";
		protected const string PARAM_THEME_SKIN = "theme_skin";

		/// <summary>
		/// Per-instance cache keyed by database id. dumpDatabase adds an entry only after a dump
		/// completes and reuses that entry's content if the same id comes up again in this object.
		/// </summary>
		private Dictionary<string, Database> m_databases = new Dictionary<string, Database>();
		/// <summary>
		/// Static caches shared by all instances. They are filled on first use and never cleared by
		/// this class, so later calls see the data from the first load.
		/// </summary>
		private static Dictionary<string, DbServer> m_dbservers;
		private static Dictionary<string, Dictionary<string, string>> m_dbserversParameters;
		/// <summary>
		/// Maps each IP address to its default domain id. Built the first time isDefaultDomain is
		/// called.
		/// </summary>
		private static Dictionary<string, string> m_defaultDomainOnIp;

		/// <summary>
		/// Each concrete dumper implements this to fill its part of the backup.
		/// </summary>
		public abstract void dump ();

		protected PSADumpObject (Psa9DumpAgent dumpAgent, object owner)
			: base (dumpAgent)
		{
			m_owner = owner;
		}

		// inherited structure must know its type
		protected Psa9Structure PsaStructure
		{
			// The as-cast returns null when the environment holds a different structure type.
			get { return DumpAgent.DumpEnv.PsaStructure as Psa9Structure; }
		}

		protected object Owner
		{
			get { return m_owner; }
		}

		/// <summary>
		/// A null country falls through the switch and comes back as null; any code other than the
		/// two listed is returned unchanged.
		/// </summary>
		protected string normalizeCountry (string country)
		{
			switch (country) {
				case "SU":
					return "RU";
				case "UK":
					return "GB";
			}

			return country;
		}

		protected Password createAccountPassword (string accountId)
		{
			return DumpAgent.DumpersFactory.PasswordDumper.CreateAccountPassword(accountId);
		}

		private DisabledBy createDisabledBy (DisabledByName name)
		{
			return new DisabledBy {
				name = new DisabledByNameEntity(name)
			};
		}

		/// <summary>
		/// Null or empty input counts as 0. A non-numeric value logs an error and returns ENABLED
		/// (0), so "abc" never disables an account.
		/// </summary>
		private int parseStatus (string status)
		{
			if (string.IsNullOrEmpty(status))
				status = "0";
			int statusValue;
			if (!int.TryParse(status, out statusValue)) {
				DumpEnv.addError(string.Format("Could not parse status value '{0}'", status));
				statusValue = (int)PsaStatus.ENABLED;
			}

			return statusValue;
		}

		// PSA8 used bit mask values to stor the status.
		// It means that PSA8 account can be disabled by several reasons.
		protected Status createStatus (string[] statuses)
		{
			// Combines every entry with bitwise OR: {"1","2"} gives 3, which means disabled by
			// Administrator and ParentAccount. An empty array gives 0, which means enabled.
			int statusValue = 0;
			foreach (string status in statuses) {
				int s = parseStatus(status);
				statusValue |= s;
			}

			return createStatus(statusValue);
		}

		protected Status createStatus (string status)
		{
			// An empty status becomes 0, so it produces an enabled Status.
			if (string.IsNullOrEmpty(status))
				status = "0";

			int statusValue = parseStatus(status);

			return createStatus(statusValue);
		}

		/// <summary>
		/// Bit values that can be ORed into one stored status. Other bits, such as 8, have no
		/// member here.
		/// </summary>
		protected enum PsaStatus : int
		{
			ENABLED = 0,
			STATUS = 1,
			WITH_PARENT = 2,
			BACKUP = 4,
			ADMIN = 16,
			RESELLER = 32,
			CLIENT = 64,
			EXPIRED = 256,
		}

		protected Status createStatus (int statusValue)
		{
			var status = new Status();

			// Only exactly 0 or exactly 4 counts as enabled. A value of 5 (BACKUP plus STATUS)
			// goes to the disabled branch, where the BACKUP bit adds no reason and the result is
			// disabled by Administrator.
			if (statusValue == (int)PsaStatus.ENABLED || statusValue == (int)PsaStatus.BACKUP) {
				status.enabled = new DumpObject();
			} else {
				var disabledBy = new List<DisabledBy>();
				// check bit masks
				if ((statusValue & (int)PsaStatus.STATUS) == (int)PsaStatus.STATUS)
					disabledBy.Add(createDisabledBy(DisabledByName.Administrator));
				if ((statusValue & (int)PsaStatus.WITH_PARENT) == (int)PsaStatus.WITH_PARENT)
					disabledBy.Add(createDisabledBy(DisabledByName.ParentAccount));
				if ((statusValue & (int)PsaStatus.ADMIN) == (int)PsaStatus.ADMIN)
					disabledBy.Add(createDisabledBy(DisabledByName.DisabledAdmin));
				if ((statusValue & (int)PsaStatus.CLIENT) == (int)PsaStatus.CLIENT)
					disabledBy.Add(createDisabledBy(DisabledByName.DisabledClient));
				if ((statusValue & (int)PsaStatus.RESELLER) == (int)PsaStatus.RESELLER)
					disabledBy.Add(createDisabledBy(DisabledByName.DisabledReseller));
				if ((statusValue & (int)PsaStatus.EXPIRED) == (int)PsaStatus.EXPIRED)
					disabledBy.Add(createDisabledBy(DisabledByName.Expired));

				// A value with only undefined bits, such as 8, matches nothing. An error is logged
				// and the status keeps an empty disabledBy list.
				if (disabledBy.Count == 0)
					DumpEnv.addError(string.Format("Could not parse status disabled by value '{0}'", statusValue));

				status.disabledBy = disabledBy;
			}

			return status;
		}

		/// <summary>
		/// Returns null when either argument is empty or no row matches. Otherwise it returns the
		/// status built from the first row.
		/// </summary>
		protected Status getDomainServiceStatus (string domainId, string domainService)
		{
			Status status = null;
			if (!string.IsNullOrEmpty(domainId) && !string.IsNullOrEmpty(domainService)) {
				using (var rs = Db.query("SELECT `status` FROM `DomainServices` WHERE `dom_id` = ? AND `type` = '?'", domainId, domainService)) {
					if (rs.next()) {
						status = createStatus(rs[0]);
					}
				}
			}

			return status;
		}

		/// <summary>
		/// Owner must be Domain, Server, Client or Reseller
		/// </summary>
		/// <returns>owners guid</returns>
		protected string getOwnerGuid ()
		{
			// Checks the owner against Admin, Reseller, Client and Domain in that order and takes
			// the first match's guid. Any other type logs an error and returns null.
			string guid = null;
			var admin = Owner as Admin;
			if (admin != null)
				guid = admin.guid;
			else {
				var reseller = Owner as Reseller;
				if (reseller != null)
					guid = reseller.guid;
				else {
					var client = Owner as Client;
					if (client != null)
						guid = client.guid;
					else {
						var domain = Owner as Domain;
						if (domain != null)
							guid = domain.guid;
					}
				}
			}
			if (guid == null)
				DumpEnv.addError(string.Format("Could not determie guid for owner '{0}', type '{1}'", Owner, Owner.GetType()));

			return guid;
		}

		/// <summary>
		/// The oversell and overuse entries come first when they are non-empty. After them comes
		/// one Limit per row of the Limits table for the given id. A row that throws is skipped: a
		/// SilentException is logged only as debug, and any other error as a warning.
		/// </summary>
		protected virtual List<Limit> getLimits (string limitId, string decompositionRule, string overusePolicy)
		{
			var limits = new List<Limit>();
			if (!string.IsNullOrEmpty(decompositionRule))
				limits.Add(new Limit("oversell", decompositionRule));
			if (!string.IsNullOrEmpty(overusePolicy))
				limits.Add(new Limit("overuse", overusePolicy));

			if (!string.IsNullOrEmpty(limitId)) {
				using (PSASQLRecordSet rs = Db.query("SELECT `limit_name`, `value` FROM `Limits` WHERE `id` = ?", limitId)) {
					while (rs.next()) {
						try {
							var l = new Limit(rs["limit_name"], string.Empty);

							if (l.name == "expiration") {
								// long.Parse throws on a non-numeric value. The catch below then
								// skips this limit with a warning.
								long secondsSince1970 = long.Parse(rs[1]);
								if (secondsSince1970 != -1) {
									// Adds the stored Unix seconds to midnight at the start of the
									// epoch, with no time-zone conversion. For example, 86400
									// gives the day after the epoch start. A value of -1 is kept
									// as the text "-1".
									var dt = new DateTime(1970, 1, 1);
									dt = dt.AddSeconds(secondsSince1970);
									l.Value = dt.ToString("yyyy-MM-dd");
								} else {
									l.Value = secondsSince1970.ToString();
								}
							} else {
								l.Value = rs[1];
							}

							limits.Add(l);
						} catch (SilentException se) {
							DumpEnv.addDebug(se.Message);
						} catch (Exception ex) {
							DumpEnv.addDebug(string.Format("Could not parse limit '{0}', value '{1}'", rs[0], rs[1]), ex.ToString());
							DumpEnv.addWarning(string.Format("Could not parse limit '{0}', value '{1}'", rs[0], rs[1]), ex.Message);
						}
					}
				}
			}

			return limits;
		}

		/// <summary>
		/// A value that parses as a bool, such as "True", gets "_" appended and is then looked up
		/// as "True_", ignoring case. Any value that is not a PermissionValue member becomes a
		/// SilentException, which callers log only as debug.
		/// </summary>
		protected Permission parsePermission (string permName, string permValue)
		{
			var p = new Permission { name = permName };
			string pValue = permValue;
			bool boolValue;
			if (bool.TryParse(pValue, out boolValue))
				pValue = pValue + "_";
			try {
				p.value = new PermissionValueEntity((PermissionValue)Enum.Parse(typeof(PermissionValue), pValue, true));
			} catch (ArgumentException e) {
				throw new SilentException(string.Format("Skip permission with unsupported value {0}. Permission name {1}", permValue, permName), e);
			}

			return p;
		}

		/// <summary>
		/// Returns one permission per row. Unsupported values are dropped with only a debug
		/// message; other errors give a warning. An empty permId returns an empty list.
		/// </summary>
		protected List<Permission> getPermissions (string permId)
		{
			var permissions = new List<Permission>();
			if (!string.IsNullOrEmpty(permId)) {
				using (PSASQLRecordSet rs = Db.query("SELECT `permission`, `value` FROM `Permissions` WHERE `id` = ?", permId)) {
					while (rs.next()) {
						try {
							Permission p = parsePermission(rs[0], rs[1]);
							permissions.Add(p);
						} catch (SilentException se) {
							DumpEnv.addDebug(se.Message);
						} catch (Exception ex) {
							DumpEnv.addWarning(string.Format("Could not parse permission '{0}', value '{1}'", rs[0], rs[1]), ex.Message);
						}
					}
				}
			}

			return permissions;
		}

		/// <summary>
		/// A colon after the first character selects the "yyyy-MM-dd HH:mm:ss" format; anything
		/// else must match "yyyy-MM-dd" exactly. Parse failures log a warning and return null, as
		/// empty or null input does.
		/// </summary>
		protected CDate getDateFromValue (string value)
		{
			CDate date = null;
			if (value != null && value != string.Empty) {
				try {
					if (value.IndexOf(':') > 0)
						date = new CDate(DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", null));
					else
						date = new CDate(DateTime.ParseExact(value, "yyyy-MM-dd", null));
				} catch (Exception e) {
					DumpEnv.addWarning(string.Format("Could not parse date time value '{0}'", value), e.Message);
				}
			}

			return date;
		}

		/// <summary>
		/// Dumps every database row for the owner except excluded ids and those the environment
		/// does not include. A failure on one database is logged and the loop goes on to the
		/// others.
		/// </summary>
		protected List<Database> doDumpDatabase (object contentOwner, string ownerId, string ownerGuid, string[] exludedDatabaseIds)
		{
			var databases = new List<Database>();
			if (!string.IsNullOrEmpty(ownerId)) {
				// Sorts the caller's array in place, because BinarySearch below needs sorted
				// input. It uses the same default comparer as the sort.
				if (exludedDatabaseIds != null)
					Array.Sort(exludedDatabaseIds);

				// databases
				using (PSASQLRecordSet rs = Db.query(
					"SELECT `id`, `name`, `type`, `db_server_id`, `default_user_id` FROM `data_bases` WHERE `dom_id` = ?",
					ownerId)) {
					while (rs.next()) {
						string id = rs[0];
						// skip excluded databases
						if (exludedDatabaseIds != null && Array.BinarySearch(exludedDatabaseIds, id) >= 0)
							continue;

						string dbName = rs[1];
						string dbType = rs[2];
						string dbServerId = rs[3];
						string defaultUserId = rs[4];

						if (!DumpEnv.IsDatabaseIncluded(id)) {
							DumpEnv.addDebug(string.Format("Database #{0} '{1}' is not included, skip it.", id, dbName));
							continue;
						}

						try {
							Database db = dumpDatabase(contentOwner, ownerGuid, id, dbName, dbType, dbServerId, defaultUserId);
							databases.Add(db);
						} catch (Exception e) {
							DumpEnv.addDebug(string.Format("Could not backup database '{0}' of type {1}", dbName, dbType), e.ToString());
							DumpEnv.addWarning(string.Format("Could not backup database '{0}' of type {1}", dbName, dbType), e.Message);
						}
					}
				}
			}

			return databases;
		}

		/// <summary>
		/// Returns the first row that dumps successfully. If a row throws, the loop moves on to any
		/// next row. Returns null for an empty id, no row, an excluded database or all attempts
		/// failing.
		/// </summary>
		protected Database doDumpDatabase (object contentOwner, string ownerGuid, string dbId)
		{
			if (!string.IsNullOrEmpty(dbId)) {
				using (PSASQLRecordSet rs = Db.query("SELECT `name`, `type`, `db_server_id`, `default_user_id` FROM `data_bases` WHERE `id` = ?",
					dbId)) {
					while (rs.next()) {
						string dbName = rs[0];
						string dbType = rs[1];
						string dbServerId = rs[2];
						string defaultUserId = rs[3];

						if (!DumpEnv.IsDatabaseIncluded(dbId)) {
							DumpEnv.addDebug(string.Format("Database #{0} '{1}' is not included, skip it.", dbId, dbName));
							return null;
						}

						try {
							return dumpDatabase(contentOwner, ownerGuid, dbId, dbName, dbType, dbServerId, defaultUserId);
						} catch (Exception e) {
							DumpEnv.addDebug(string.Format("Could not backup database '{0}' of type {1}", dbName, dbType), e.ToString());
							DumpEnv.addWarning(string.Format("Could not backup database '{0}' of type {1}", dbName, dbType), e.Message);
						}
					}
				}
			}

			return null;
		}


		/// <summary>
		/// A server counts as remote when a remoteDbServers entry split on ':' matches its type,
		/// host and port as strings. Remote content goes to a "databases" folder under the dump
		/// directory, created if absent; local content gets a null folder. Content is written only
		/// when m_dumpDBContent is set, and errors there become warnings rather than exceptions.
		/// </summary>
		private void dumpDatabaseContent (Database database, DbServer dbServer, Dictionary<string, string> dbServerParameters)
		{
			if (database == null)
				throw new ArgumentNullException("database");
			if (database.name == null)
				throw new ArgumentNullException("database.name");
			if (database.type == null)
				throw new ArgumentNullException("database.type");
			if (dbServer == null)
				throw new ArgumentNullException("dbServer");

			bool databaseIsRemote = false;
			if (DumpAgent.DumpEnv.remoteDbServers != null) {
				foreach (string serverString in DumpAgent.DumpEnv.remoteDbServers) {
					var serverParts = serverString.Split(':');
					if (serverParts[0] == dbServer.type.Value.ToString() && serverParts[1] == dbServer.host && serverParts[2] == dbServer.port) {
						databaseIsRemote = true;
						break;
					}
				}
			}
			string dbDumpFolderLocal;
			if (databaseIsRemote) {
				dbDumpFolderLocal = Path.Combine(CommonEnv.DumpDir, "databases");
				if (!Directory.Exists(dbDumpFolderLocal)) {
					Directory.CreateDirectory(dbDumpFolderLocal);
				}
			} else {
				dbDumpFolderLocal = null;
			}
			try {
				// dump database content
				if (DumpEnv.Params.m_dumpDBContent) {
					DatabaseProvider dbProvider = DatabaseProviders.getDatabaseProvider(dbServer);

					List<string> dbTables = null;
					if (dbProvider.CanFilterTables) {
						dbTables = DumpEnv.GetIncludedDatabaseTables(database.id, database.name, dbProvider.GetTables(database.name, dbServer));
					}
					// A null list means the provider cannot filter, so all tables are dumped. A
					// non-empty list limits the dump to those tables. An empty list means every
					// table is excluded, so the content is skipped.
					if (dbTables == null || dbTables.Count > 0)
						dbProvider.dump(DumpAgent, database, dbTables, dbServer, dbServerParameters, DumpEnv.Params, dbDumpFolderLocal);
					else
						DumpEnv.addDebug(string.Format("List of tables of the database '{0}' is empty, skip backup of the database content.", database.name));
				}
			} catch (Exception e) {
				DumpEnv.addDebug(string.Format("Cannot dump database content '{0}' of type '{1}'", database.name, database.type.Value), e.ToString());
				DumpEnv.addWarning(string.Format("Cannot dump database content '{0}' of type '{1}'", database.name, database.type.Value), e.Message);
			}
		}

		/// <summary>
		/// Order matters here. First it resolves the server, builds the Database and dumps its
		/// users. It registers the object path, then gets the content, either reused or freshly
		/// dumped. Then it reads the external id, custom host and related sites, and it caches the
		/// result last. An unknown dbType makes Enum.Parse throw, which the doDumpDatabase callers
		/// catch and log.
		/// </summary>
		private Database dumpDatabase (object contentOwner, string ownerGuid, string dbId, string dbName, string dbType, string dbServerId, string defaultUserId)
		{
			if (contentOwner == null)
				throw new ArgumentNullException("contentOwner");
			if (ownerGuid == null)
				throw new ArgumentNullException("ownerGuid");
			if (dbId == null)
				throw new ArgumentNullException("dbId");
			if (dbName == null)
				throw new ArgumentNullException("dbName");
			if (dbType == null)
				throw new ArgumentNullException("dbType");

			DumpEnv.addDebug(string.Format("Dump database {0} of type {1}", dbName, dbType));

			// Without full info, the Database gets a new DbServer that holds only type, host and
			// port, not the cached record with all its fields.
			var dbServer = getDbServer(dbServerId, false);
			if (dbServer == null)
				throw new BUException(string.Format("Could not find dbserver with id '{0}'", dbServerId));

			// create db
			var db = new Database(dbName) {
				dbServer = dbServer,
				id = dbId,
				ownerGuid = ownerGuid,
				defaultUserId = defaultUserId,
				type = new DatabaseTypeEntity((DatabaseType)Enum.Parse(typeof(DatabaseType), dbType, true))
			};

			// dumb database users
			db.dbuser = DumpAgent.DumpersFactory.DatabaseDumper.DumpDbUsers(db);

			// register database in fsCreator
			DumpAgent.FsCreator.RegistryDatabaseObjectPath(db, dbId, dbServerId, contentOwner);

			// database content
			if (m_databases.ContainsKey(dbId)) {
				// The Database object is rebuilt on each call, so its owner, users and related
				// sites match this call. Only the content reference is shared with the earlier
				// dump.
				DumpEnv.addDebug(string.Format("Database {0} #{1} is already dumped, skip its content dumping.", dbName, dbId));
				// do not dump a content of this db using reference need to be created here.
				// next pice of code will do this:
				db.content = m_databases[dbId].content;
			} else
				dumpDatabaseContent(db, getDbServer(dbServerId, true), getDbServerParameters(dbServerId));

			// custom host and external id
			using (PSASQLRecordSet rs = Db.query("SELECT external_id, host FROM data_bases AS d LEFT JOIN DatabaseCustomHosts AS h ON d.id=h.id WHERE d.`id` = ?",
				db.id)) {
				// The LEFT JOIN returns the row even when there is no custom host. Each field is
				// copied only when it is non-empty.
				if (rs.next()) {
					if (!string.IsNullOrEmpty(rs["external_id"]))
						db.externalId = rs["external_id"];
					if (!string.IsNullOrEmpty(rs["host"]))
						db.customHost = rs["host"];
				}
			}

			// related sites
			using (PSASQLRecordSet rs = Db.query("SELECT d.displayName AS siteName FROM domains AS w\r\n" +
											   "                INNER JOIN domains AS d ON d.id = w.id OR d.webspace_id = w.id\r\n" +
											   "                INNER JOIN dom_param AS p ON p.dom_id = d.id AND p.param = 'lastDatabaseSelectedId' AND p.val = ?\r\n" +
											   "                WHERE w.guid = '?'", dbId, ownerGuid)) {
				// Always set, possibly to an empty list. It collects sites that are the webspace
				// with guid ownerGuid, or that belong to it through webspace_id, whose
				// lastDatabaseSelectedId parameter equals this database id.
				db.relatedSites = new List<RelatedSite>();
				while (rs.next())
					db.relatedSites.Add(new RelatedSite {
						name = rs["siteName"]
					});
			}

			// cache to avoid dump database content times
			m_databases[dbId] = db;

			return db;
		}

		/// <summary>
		/// Loads once per process into the static field; later calls do nothing.
		/// loadDbServersParameters below works the same way.
		/// </summary>
		private void loadDbServers ()
		{
			if (m_dbservers != null)
				return;

			m_dbservers = DumpAgent.DumpersFactory.DatabaseDumper.DumpDbServers();
		}

		private void loadDbServersParameters ()
		{
			if (m_dbserversParameters != null)
				return;

			m_dbserversParameters = DumpAgent.DumpersFactory.DatabaseDumper.GetDbServersParameters();
		}

		/// <summary>
		/// Returns null for an empty or unknown id. With fullInfo true it returns the shared cached
		/// instance itself, so changes to it show up for every later caller. With fullInfo false it
		/// returns a fresh three-field copy.
		/// </summary>
		private DbServer getDbServer (string dbServerId, bool fullInfo)
		{
			DbServer dbServer = null;

			if (!string.IsNullOrEmpty(dbServerId)) {
				loadDbServers();
				if (m_dbservers.ContainsKey(dbServerId)) {
					if (fullInfo) {
						dbServer = m_dbservers[dbServerId];
					} else {
						dbServer = new DbServer();
						dbServer.type = m_dbservers[dbServerId].type;
						dbServer.host = m_dbservers[dbServerId].host;
						dbServer.port = m_dbservers[dbServerId].port;
					}
				}
			}

			return dbServer;
		}

		/// <summary>
		/// Returns null when the id is empty or the server has no parameter entry.
		/// </summary>
		private Dictionary<string, string> getDbServerParameters (string dbServerId)
		{
			Dictionary<string, string> dbServerParameters = null;

			if (!string.IsNullOrEmpty(dbServerId)) {
				loadDbServersParameters();
				if (m_dbserversParameters.ContainsKey(dbServerId)) {
					dbServerParameters = m_dbserversParameters[dbServerId];
				}
			}

			return dbServerParameters;
		}

		/// <returns>The db servers.</returns>
		/// <param name="defaultIds">Default db servers IDs.</param>
		protected List<DbServer> getDbServers (List<string> defaultIds)
		{
			// Sorts the caller's list in place so BinarySearch works. Default servers come back as
			// fresh objects with Default set and only four fields copied; all other servers are
			// the cached instances themselves. The result follows the cache's enumeration order.
			defaultIds.Sort();

			loadDbServers();
			var dbServersList = new List<DbServer>();
			foreach (string id in m_dbservers.Keys) {
				if (defaultIds.BinarySearch(id) >= 0) {
					var serv = new DbServer();
					serv.Default = new CBoolean(true);
					serv.dbAdmin = m_dbservers[id].dbAdmin;
					serv.host = m_dbservers[id].host;
					serv.port = m_dbservers[id].port;
					serv.type = m_dbservers[id].type;
					dbServersList.Add(serv);
				} else {
					dbServersList.Add(m_dbservers[id]);
				}
			}

			return dbServersList;
		}

		/// <summary>
		/// The map is built on the first call, even when domainId is empty, and reused for every
		/// later call and instance.
		/// </summary>
		protected bool isDefaultDomain (string domainId)
		{
			if (m_defaultDomainOnIp == null) {
				m_defaultDomainOnIp = new Dictionary<string, string>();
				using (PSASQLRecordSet rs = Db.query("select `ip_address`, `default_domain_id` from ip_addresses")) {
					while (rs.next()) {
						m_defaultDomainOnIp.Add(rs[0], rs[1]);
					}
				}
			}

			// An empty id or "0" is never treated as a default domain. Any other id is searched
			// for with a linear scan over all IP entries.
			if (string.IsNullOrEmpty(domainId) || domainId == "0")
				return false;

			return m_defaultDomainOnIp.ContainsValue(domainId);
		}

		protected Spamassassin getSpamassassinSettings (string mailName)
		{
			return DumpAgent.DumpersFactory.SpamassassinDumper.GetSpamassassinSettings(mailName);
		}

		/// <summary>
		/// Returns null for an empty column, so callers can skip blank card fields.
		/// </summary>
		private PInfo addPinfo (PSASQLRecordSet rs, PInfoName name, string fieldName)
		{
			if (!string.IsNullOrEmpty(rs[fieldName])) {
				return new PInfo(rs[fieldName]) {
					name = new PInfoNameEntity(name)
				};
			}

			return null;
		}

		/// <summary>
		/// personalName is returned only through the out parameter, never in the array. The other
		/// nine non-empty fields are added in a fixed order. An empty id or a missing row gives an
		/// empty array and a null name.
		/// </summary>
		protected PInfo[] getCard (string cardId, out string personalName)
		{
			personalName = null;

			var infos = new List<PInfo>();

			if (!string.IsNullOrEmpty(cardId)) {
				using (PSASQLRecordSet rs = Db.query("select * from Cards WHERE id = ?", cardId)) {
					if (rs.next()) {
						PInfo info;
						if ((info = addPinfo(rs, PInfoName.personalName, "personalName")) != null)
							personalName = info.Value;
						if ((info = addPinfo(rs, PInfoName.companyName, "companyName")) != null)
							infos.Add(info);
						if ((info = addPinfo(rs, PInfoName.phone, "phone")) != null)
							infos.Add(info);
						if ((info = addPinfo(rs, PInfoName.fax, "fax")) != null)
							infos.Add(info);
						if ((info = addPinfo(rs, PInfoName.email, "email")) != null)
							infos.Add(info);
							
						if ((info = addPinfo(rs, PInfoName.address, "address")) != null)
							infos.Add(info);
						if ((info = addPinfo(rs, PInfoName.city, "city")) != null)
							infos.Add(info);
						if ((info = addPinfo(rs, PInfoName.state, "state")) != null)
							infos.Add(info);
						if ((info = addPinfo(rs, PInfoName.zip, "zip")) != null)
							infos.Add(info);
						if ((info = addPinfo(rs, PInfoName.country, "country")) != null)
							infos.Add(info);
					}
				}
			}

			return infos.ToArray();
		}

		/// <summary>
		/// The termination check runs before the DNS dumper call. createStatus is passed as a
		/// callback, so zone status uses the same bit rules as this class.
		/// </summary>
		protected DnsZone dumpDnsZone (string dnsZoneId)
		{
			DumpEnv.CheckProgramTerminated();
			return DumpAgent.DumpersFactory.DnsDumper.DumpDnsZone(dnsZoneId, createStatus);
		}

		/// <summary>
		/// This overload always passes includeAXFR as false.
		/// </summary>
		protected List<DnsRec> dumpDnsRecords (string dnsZoneId, bool useTemplate, out string[] aclList)
		{
			return dumpDnsRecords(dnsZoneId, useTemplate, false, out aclList);
		}

		private List<DnsRec> dumpDnsRecords (string dnsZoneId, bool useTemplate, bool includeAXFR, out string[] aclList)
		{
			return DumpAgent.DumpersFactory.DnsDumper.DumpDnsRecords(dnsZoneId, useTemplate, includeAXFR, out aclList);
		}

		/// <summary>
		/// Decodes rather than encodes: "+" becomes a space, then percent escapes are unescaped, so
		/// "a+b%2Fc" becomes "a b/c". Returns null for null or empty input.
		/// </summary>
		protected string urlEncoded (string data)
		{
			if (!string.IsNullOrEmpty(data))
				return Uri.UnescapeDataString(data.Replace("+", "%20"));

			return null;
		}

		/// <summary>
		/// Returns null with a warning when the row is missing or reading it fails. The key, CA
		/// certificate, request and certificate fields are decoded with urlEncoded.
		/// </summary>
		protected Certificate dumpCertificate (string id)
		{
			Certificate cert = null;

			try {
				using (PSASQLRecordSet rs = Db.query("SELECT * FROM `certificates` WHERE `id` = ?", id)) {
					if (!rs.next())
						throw new BUException("Cannot find certificate in database!");

					cert = new Certificate {
						id = rs["id"],
						name = rs["name"],
						privateKey = urlEncoded(rs["pvt_key"]),
						caCertificate = urlEncoded(rs["ca_cert"]),
						signingRequest = urlEncoded(rs["csr"]),
						certificateData = urlEncoded(rs["cert"])
					};
				}
			} catch (Exception e) {
				DumpEnv.addWarning(string.Format("Cannot dump certificate with id '{0}'", id), e.Message);
			}

			return cert;
		}

		/// <summary>
		/// Certificates are read in id order. Ones that fail to dump are left out. A certificate
		/// whose id is in defaultCertsIds is marked Default.
		/// </summary>
		protected List<Certificate> getCertificatesFormRepository (string repoId, List<string> defaultCertsIds)
		{
			var certList = new List<Certificate>();
			if (!string.IsNullOrEmpty(repoId)) {
				using (PSASQLRecordSet rs = Db.query("SELECT c.`id` FROM `certificates` c, `Repository` r WHERE c.`id` = r.`component_id` AND r.`rep_id` = ? ORDER BY c.`id`", repoId)) {
					while (rs.next()) {
						string id = rs[0];
						Certificate cert = dumpCertificate(id);
						if (cert != null) {
							if (defaultCertsIds.Contains(id))
								cert.Default = new CBoolean(true);

							certList.Add(cert);
						}
					}
				}
			}

			return certList;
		}

		/// <summary>
		/// A whitespace-only description is stored as null. A bad row gives a warning and the loop
		/// continues. A failing query gives a warning and returns the rows collected so far.
		/// </summary>
		protected List<OdbcDsn> getOdbsDSN (string domainId)
		{
			var list = new List<OdbcDsn>();
			if (!string.IsNullOrEmpty(domainId)) {
				try {
					using (PSASQLRecordSet rs = DumpEnv.db.query("select * from `dsn` where `dom_id` = ?", domainId)) {
						while (rs.next()) {
							string name = rs["name"];
							try {
								var odbc = new OdbcDsn {
									name = name,
									description = (string.IsNullOrWhiteSpace(rs["description"])) ? null : rs["description"],
									driver = rs["driver"],
									connectionString = rs["cstring"]
								};
								list.Add(odbc);
							} catch (Exception e) {
								DumpEnv.addWarning(string.Format("Cannot dump ODBC dsn's '{0}'", name), e.Message);
							}
						}
					}
				} catch (Exception e) {
					DumpEnv.addWarning("Cannot dump ODBC dsn's ", e.Message);
				}
			}

			return list;
		}

		/// <summary>
		/// Parameters arrive as (date, value, proto, dir) but are written as "date proto dir
		/// value". For example, ("d", "10", "http", "in") gives "d http in 10\n".
		/// </summary>
		private static string addTraffic (string date, string value, string proto, string dir)
		{
			return string.Format("{0} {1} {2} {3}\n", date, proto, dir, value);
		}

		/// <summary>
		/// The table name and where template are put into the SQL by string.Format, and the single
		/// parameter is bound through "?". Each row adds eight lines, one per protocol and
		/// direction. No output returns null; a failure partway keeps the lines already built.
		/// </summary>
		protected string dumpTraffic(string tableName, string whereConditionTemplate, string whereConditionParameter)
		{
			string traffic = string.Empty;

			try {
				using (PSASQLRecordSet rs = Db.query(string.Format(
					"SELECT `http_in`, `http_out`, `ftp_in`, `ftp_out`, `smtp_in`, `smtp_out`, `pop3_imap_in`, `pop3_imap_out`, `date` " +
					"FROM `{0}` WHERE {1}", tableName, whereConditionTemplate),
					whereConditionParameter)) {
					while (rs.next()) {
						string date = rs["date"];
						traffic += addTraffic(date, rs["http_in"], "http", "in");
						traffic += addTraffic(date, rs["http_out"], "http", "out");
						traffic += addTraffic(date, rs["ftp_in"], "ftp", "in");
						traffic += addTraffic(date, rs["ftp_out"], "ftp", "out");
						traffic += addTraffic(date, rs["smtp_in"], "smtp", "in");
						traffic += addTraffic(date, rs["smtp_out"], "smtp", "out");
						traffic += addTraffic(date, rs["pop3_imap_in"], "pop3-imap", "in");
						traffic += addTraffic(date, rs["pop3_imap_out"], "pop3-imap", "out");
					}
				}
			} catch (Exception e) {
				DumpEnv.addWarning("Dump traffic failed", e.Message);
			}

			return traffic.Length == 0 ? null : traffic;
		}

		/// <summary>
		/// These helpers hand their work to the content builder. Their Owner parameter hides the
		/// Owner property inside them.
		/// </summary>
		protected void addDirectoryToContent (object Object, CidType cidType, string directoryToBackup,
											  object Owner, string filePrefix)
		{
			m_contentBuilder.AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix);
		}

		protected void addDirectoryToContent (object Object, CidType cidType, string directoryToBackup,
			object Owner, string filePrefix, string[] include, string[] exclude)
		{
			m_contentBuilder.AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix, include, exclude);
		}

		protected void addFilesListToContent (object Object, CidType cidType, string directoryToBackup,
											object Owner, string filePrefix, string listingFile,
											string user, string password)
		{
			m_contentBuilder.AddFilesListToContent(Object, cidType, directoryToBackup, Owner, filePrefix, listingFile, user, password);
		}

		protected Cid addDirectoryCid (object Object, CidType cidType, string directoryToBackup, string filePrefix)
		{
			return m_contentBuilder.AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix);
		}

		protected Cid addDirectoryCid (object Object, CidType cidType, string directoryToBackup, string filePrefix, string[] include, string[] exclude)
		{
			return m_contentBuilder.AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix, include, exclude);
		}

		protected void addFileToContent (object Object, CidType cidType, string fileToBackup,
										 object Owner, string filePrefix)
		{
			m_contentBuilder.AddFileToContent(Object, cidType, fileToBackup, Owner, filePrefix);
		}

		protected void addStringDataToContent (object Object, CidType cidType, string[] data,
											   object Owner, string filePrefix)
		{
			m_contentBuilder.AddStringDataToContent(Object, cidType, data, Owner, filePrefix);
		}

		protected Cid GetCidByType (object Object, CidType cidType)
		{
			return m_contentBuilder.GetCidByType(Object, cidType);
		}

		protected void addCidToObjectContent (object Object, Cid cidToAdd)
		{
			m_contentBuilder.AddCidToObjectContent(Object, cidToAdd);
		}

		/// <summary>
		/// Walks the object's public fields through reflection. A field marked PSAEmbeddedElement
		/// must be generic. Its first type argument T builds EmbeddedXml&lt;T&gt; from the element
		/// found by the attribute's Name, searched under the document root. A missing element
		/// leaves the field as it was. Unmarked fields are searched recursively when
		/// objectMustBeTraversed allows it.
		/// </summary>
		protected virtual void embedData (object obj, System.Xml.XmlDocument data)
		{
			FieldInfo[] fields = obj.GetType().GetFields();
			foreach (FieldInfo f in fields) {
				PSAEmbeddedElement[] ee = (PSAEmbeddedElement[])f.GetCustomAttributes(typeof(PSAEmbeddedElement), true);
				if (ee.Length > 0) {
					Diagnostics.Assert(ee.Length == 1, "too many PSAEmbeddedElement attributes");

					PSAEmbeddedElement e = ee[0];
					Type genType = f.FieldType.GetGenericArguments()[0];
					Type constructedType = typeof(EmbeddedXml<>).MakeGenericType(genType);
					ConstructorInfo constructorInfo = constructedType.GetConstructor(new Type[] { typeof(System.Xml.XmlElement) });
					var se = data.DocumentElement.SelectSingleNode(e.Name) as System.Xml.XmlElement;
					if (se != null) {
						var ce = constructorInfo.Invoke(new object[] { se });
						f.SetValue(obj, ce);
					}
				} else {
					object o = f.GetValue(obj);
					if (objectMustBeTraversed(o))
						embedData(o, data);
				}
			}
		}

		/// <summary>
		/// Recursion stops at nulls, value types, strings, DumpObjects, references and collections,
		/// so the items inside lists are never visited.
		/// </summary>
		private static bool objectMustBeTraversed (object value)
		{
			if (value == null || value is ValueType || value is DumpObject || value is string || value is IXmlReference || value is System.Collections.ICollection)
				return false;

			return true;
		}

		/// <summary>
		/// The middle sentence lists what was not dumped for server, reseller, client, domain and
		/// site types. Other types get only the fixed prefix and suffix.
		/// </summary>
		private string getBackupRestoreHelperError (psadumpagent.CommonEnv.BackupObjectType objectType)
		{
			string helperMassage = "backup_restore_helper utility returned incorrect result. ";
			switch (objectType) {
				case CommonEnv.BackupObjectType.server:
					helperMassage += "Web settings, scheduled tasks and IIS application pools have not been dumped. ";
					break;

				case CommonEnv.BackupObjectType.reseller:
				case CommonEnv.BackupObjectType.client:
					helperMassage += "IIS application pool have not been dumped. ";
					break;

				case CommonEnv.BackupObjectType.domain:
				case CommonEnv.BackupObjectType.site:
					helperMassage += "Web settings, composer instances, scheduled tasks, database users and IIS application pool have not been dumped. ";
					break;
			}
			return helperMassage + "Please, contact your service provider";
		}

		/// <summary>
		/// Only ApiCliExecutionException from the utility is caught; it logs the exit code and
		/// output and returns without embedding anything. Any other exception propagates. Each
		/// failure under a top-level section gives a warning, and its section is removed before
		/// embedData runs, so failed sections are not embedded.
		/// </summary>
		protected void getAndEmbedData (object obj, CommonEnv.BackupObjectType objectType, string objectId, string objectName)
		{
			System.Xml.XmlDocument data;
			System.Xml.XmlElement failures;

			try {
				data = DumpEnv.execBackupUtil(objectType, objectId);
				failures = data.DocumentElement;
			} catch (ApiCliExecutionException e) {
				DumpEnv.addDebug(
					string.Format("Cannot get embedded info for {0} '{1}'\nbackup_restore_helper exit code: {2}\noutput:\n{3}\n",
						objectType, objectName, e.ExecutionResult.ExitCode, e.ExecutionResult.OutputString),
					e.ToString());

				DumpEnv.addWarning(
					string.Format("Cannot get embedded info for {0} '{1}'. {2}", objectType, objectName, getBackupRestoreHelperError(objectType)), e.Message);

				return;
			}
			foreach (System.Xml.XmlElement embedObjectInfo in failures.SelectNodes("*/failure").Cast<System.Xml.XmlElement>().ToList()) {
				System.Xml.XmlNode messageNode = embedObjectInfo.SelectSingleNode("message");
				string message;
				if (messageNode != null)
					message = messageNode.InnerText;
				else
					message = string.Format("Cannot get embedded info from section '{0}' for {1} '{2}'",
						embedObjectInfo.ParentNode.Name, objectType, objectId);
				DumpEnv.addWarning(message);
				// The matches are copied to a list first, so removing a parent does not disrupt the
				// loop. A section with several failures is removed only once.
				if (embedObjectInfo.ParentNode.ParentNode == failures)
					failures.RemoveChild(embedObjectInfo.ParentNode);
			}

			// Errors while embedding become warnings, so the object keeps whatever fields were set
			// before the error.
			try {
				embedData(obj, data);
			} catch (Exception e) {
				DumpEnv.addDebug(string.Format("Cannot embedd info for {0} '{1}'", objectType, objectName), e.ToString());
				DumpEnv.addWarning(string.Format("Cannot embedd info for {0} '{1}'. {2}", objectType, objectName, getBackupRestoreHelperError(objectType)), e.Message);
			}
		}

		/// <summary>
		/// Item1 is the guid and Item2 the login. Returns null with a warning when the id has no
		/// client row.
		/// </summary>
		protected Tuple<string, string> getVendorInfo (string vendorId)
		{
			Tuple<string, string> guidLogin = null;
			// vendor
			using (PSASQLRecordSet rs = Db.query("SELECT `guid`, `login` FROM `clients` WHERE `id` = ?", vendorId)) {
				if (!rs.next()) {
					DumpEnv.addWarning(string.Format("Could not found vendor_id '{0}' in the database!", vendorId));
				} else {
					guidLogin = new Tuple<string, string>(rs[0], rs[1]);
				}
			}

			return guidLogin;
		}

		/// <summary>
		/// Names already on the new owner are skipped, so repeated calls add only missing users.
		/// Each user is added only after its SmbUserDumpObject dump succeeds. A failure on one user
		/// gives a warning and the loop goes on to the next.
		/// </summary>
		protected void dumpUsers (IUsersOwner usersNewOwner, string originalOwnerName)
		{
			if (usersNewOwner == null)
				throw new ArgumentNullException("usersOwner");

			try {
				List<string> users = PsaStructure.GetUsers(originalOwnerName);
				if (users == null || users.Count == 0)
					return;

				var dumpedUsersNames = new List<string>();
				if (usersNewOwner.Users == null)
				{
					usersNewOwner.Users = new List<User>();
				}
				else
				{
					usersNewOwner.Users.ForEach((User user) => { dumpedUsersNames.Add(user.name); });
				}
				foreach (string userName in users) {
					try {
						if (dumpedUsersNames.Contains(userName))
							continue;

						var user = new User(userName);
						new SmbUserDumpObject(DumpAgent, usersNewOwner, user).dump();
						usersNewOwner.Users.Add(user);
					} catch (Exception e) {
						DumpEnv.addWarning(string.Format("Cannot backup user '{0}'", userName), e.Message);
					}
				}
			} catch (Exception e) {
				DumpEnv.addWarning(string.Format("Cannot backup {0} users", originalOwnerName), e.Message);
			}
		}

		/// <summary>
		/// Works like dumpUsers but is keyed by role id. The value stored under each id goes to the
		/// Role constructor and labels the failure warning. Roles already on the new owner are
		/// skipped.
		/// </summary>
		protected void dumpRoles (IRolesOwner rolesNewOwner, string originalOwnerName)
		{
			if (rolesNewOwner == null)
				throw new ArgumentNullException("rolesOwner");
			try {
				var rolesRight = PsaStructure.GetRoles(originalOwnerName);
				if (rolesRight == null || rolesRight.Count == 0)
					return;

				var dumpedRolesIds = new List<string>();
				if (rolesNewOwner.Roles == null)
				{
					rolesNewOwner.Roles = new List<Role>();
				}
				else
				{
					rolesNewOwner.Roles.ForEach((Role role) => { dumpedRolesIds.Add(role.id); });
				}

				foreach (string roleId in rolesRight.Keys) {
					try {
						if (dumpedRolesIds.Contains(roleId))
							continue;

						var role = new Role(roleId, rolesRight[roleId]);
						new SmbRoleDumpObject(DumpAgent, rolesNewOwner, role).dump();
						rolesNewOwner.Roles.Add(role);
					} catch (Exception e) {
						DumpEnv.addWarning(string.Format("Cannot backup role '{0}'", rolesRight[roleId]), e.Message);
					}
				}
			} catch (Exception e) {
				DumpEnv.addWarning(string.Format("Cannot backup {0} roles", originalOwnerName), e.Message);
			}
		}

		protected void dumpExtensions (IExtensionOwner extensionOwner)
		{
			// Called outside the try, so anything it raises is not turned into a warning here.
			DumpEnv.CheckProgramTerminated();
			try {
				CommonEnv.BackupObjectType extensionOwnerType;
				// Maps the owner type to a backup level. Owners of other types are skipped with a
				// debug message and their Extensions are left unchanged.
				if (extensionOwner is Server) {
					extensionOwnerType = CommonEnv.BackupObjectType.server;
				} else if (extensionOwner is Reseller) {
					extensionOwnerType = CommonEnv.BackupObjectType.reseller;
				} else if (extensionOwner is Client) {
					extensionOwnerType = CommonEnv.BackupObjectType.client;
				} else if (extensionOwner is Domain) {
					extensionOwnerType = CommonEnv.BackupObjectType.domain;
				} else if (extensionOwner is Site) {
					extensionOwnerType = CommonEnv.BackupObjectType.site;
				} else {
					DumpEnv.addDebug("Skip unsupported extension owner " + extensionOwner.GetType());
					return;
				}

				var extensions = new List<Extension>();
				foreach (int extensionId in DumpEnv.ExtensionsHooks.Keys) {
					// Skips any extension whose hook flags do not enable this backup level.
					if (!DumpEnv.ExtensionsHooks[extensionId][CommonEnv.ObjectTypeName(extensionOwnerType)]) {
						DumpEnv.addDebug(string.Format("Extension {0} does not support backup level {1}", extensionId, extensionOwnerType));
						continue;
					}

					// Item1 is the extension, Item2 and Item3 are the include and exclude lists
					// for its data directory, and Item4 is the path of a distribution archive.
					var extInfo = DumpEnv.execBackupExtensionUtil(extensionId, extensionOwnerType, extensionOwner.Id);
					var extension = extInfo.Item1;

					// The data directory is added only when the include list is non-empty and the
					// directory exists.
					if (extInfo.Item2 != null && extInfo.Item2.Count > 0 && Directory.Exists(CommonEnv.ExtensionDataDir(extension.name))) {
						var include = extInfo.Item2;
						// check for ["."]
						if (include != null && include.Contains("."))
							include = null;
						// Setting include to null above means the whole directory is backed up,
						// with only the exclude list applied.
						addDirectoryToContent(extension, CidType.EXTENSION_DATA, CommonEnv.ExtensionDataDir(extension.name), extensionOwner, "ext_" + extension.name,
							include == null ? null : include.ToArray(), extInfo.Item3 == null ? null : extInfo.Item3.ToArray());
					}

					// dump entension distribution archive
					if (!string.IsNullOrWhiteSpace(extInfo.Item4)) {
						try {
							addFileToContent(extension, CidType.EXTENSION_DISTR, extInfo.Item4, extensionOwner, "ext_dist_" + extension.name);
						} finally {
							try {
								// The finally block removes the archive's whole containing
								// directory even when adding the file failed. A failed removal is
								// logged only as debug.
								Directory.Delete(Path.GetDirectoryName(extInfo.Item4), true);
							} catch (Exception ex) {
								DumpEnv.addDebug("Unable to remove temporary directory with extension archive", ex.ToString());
							}
						}
					}

					extensions.Add(extension);
					// The post-backup hook runs only after the extension is added to the list, and
					// only when its flag is set for this level.
					if (DumpEnv.ExtensionsHooks[extensionId][CommonEnv.ObjectTypeName(extensionOwnerType) + "-post-backup"]) {
						DumpEnv.execPostBackupExtensionUtil(extensionId, extensionOwnerType, extensionOwner.Id);
					}
				}
				// Extensions are assigned only when every extension succeeds. One failure drops
				// them all, with a warning.
				extensionOwner.Extensions = extensions;
			} catch (Exception e) {
				DumpEnv.addWarning("Unable to backup extensions", e.Message);
				DumpEnv.addDebug(string.Format("Unable to backup extensions for {0}", extensionOwner.GetType()), e.ToString());
			}
		}
	}
}
