/*
 * Reads database users and database servers from the panel's tables into dump schema objects.
 * DumpDbUsers has two forms. One collects a site's users that are not bound to a single database
 * (db_id 0), together with their server. The other collects the users of one database and marks
 * its default user. Both then fill remote access rules through dumpRemoteAccessRules, which runs
 * one query per user. DumpDbServers and GetDbServersParameters return data keyed by server id, and
 * a row that fails to convert is logged and skipped so later rows still load.
 */
using System;
using System.Collections.Generic;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;

namespace psa9dumpagent.Dumpers
{
	internal sealed class DatabaseDumper: Dumper
	{
		public DatabaseDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		/// <summary>
		/// Each row joins the user with its account and server, so the user and its DbServer are
		/// built from the same row; a failing row is reported as an error and skipped.
		/// </summary>
		public List<DbUser> DumpDbUsers(Site Domain)
		{
			List<DbUser> dbUsers = new List<DbUser>();

			using (PSASQLRecordSet rs = Db.query("SELECT dbu.*, dbu.`account_id`, dbs.`host`, dbs.`port`, dbs.`type` FROM `db_users` dbu, `accounts` a, `DatabaseServers` dbs WHERE dbu.`account_id` = a.`id` AND dbu.`db_id` = 0 AND dbu.`db_server_id` = dbs.`id` AND dbu.`dom_id` = ?", Domain.id))
			{
				while (rs.next())
				{
					try
					{
						DbServer dbServer = createDbServerFromRS(rs);						
						DbUser dbUser = createDbUserFromRS(rs);
						dbUser.dbServer = dbServer;
						dbUsers.Add(dbUser);						
					}
					catch (Exception e)
					{
						DumpEnv.onError(String.Format("Cannot backup DB user '{0}'", rs["login"]), e);
						DumpEnv.addDebug(String.Format("Cannot backup DB user '{0}'", rs["login"]), e.ToString());
					}
				}
			}

		    // Rules are looked up with database id 0, matching the db_id = 0 filter used above for
		    // these site-level users.
		    dumpRemoteAccessRules(dbUsers, 0);
		    return dbUsers;
		}

		/// <summary>
		/// Unlike the site form, no server is attached here, and conversion failures are only
		/// warnings naming both database and login.
		/// </summary>
		public List<DbUser> DumpDbUsers(Database database)
		{
			List<DbUser> dbUsers = new List<DbUser>();

			using (PSASQLRecordSet rs = Db.query("SELECT * FROM db_users WHERE `db_id` = ?", database.id))
			{
				while (rs.next())
				{
					try
					{
						DbUser dbUser = createDbUserFromRS(rs);
						// Only the user whose row id equals the database's defaultUserId is marked
						// default; every other user is set to false.
						dbUser.isDefault = (CBoolean) (rs["id"] == database.defaultUserId);						
						dbUsers.Add(dbUser);
					}
					catch (Exception e)
					{
						DumpEnv.addWarning(String.Format("Cannot backup database '{0}', user '{1}'", database.name, rs["login"]), e.Message);
					}
				}
			}

		    // The database id is converted to int for the rule query; a value that cannot convert
		    // throws here, outside the per-row handling.
		    dumpRemoteAccessRules(dbUsers, Convert.ToInt32(database.id));

		    return dbUsers;
		}

		/// <summary>
		/// externalId and role become null rather than empty strings when the column is blank; the
		/// password is resolved by the shared PasswordDumper from account_id.
		/// </summary>
		private DbUser createDbUserFromRS(PSASQLRecordSet rs)
		{
			return new DbUser
			{
				id = rs["id"],
				name = rs["login"],
				externalId = String.IsNullOrEmpty(rs["external_id"]) ? null : rs["external_id"],
				role = String.IsNullOrEmpty(rs["role"]) ? null : rs["role"],
				password = DumpAgent.DumpersFactory.PasswordDumper.CreateAccountPassword(rs["account_id"])
			};
		}

		/// <summary>
		/// Returns servers keyed by their id column; a duplicate id makes Dictionary.Add throw,
		/// which is caught as a warning, so the first entry read is kept.
		/// </summary>
		public Dictionary<string, DbServer> DumpDbServers()
		{
			DumpEnv.addDebug("DatabaseDumper: Collecting registered database servers...");
			Dictionary<string, DbServer> dbServers = new Dictionary<string, DbServer>();
			using (PSASQLRecordSet rs = Db.query("select * from DatabaseServers"))
			{
				while (rs.next())
				{
					string dbServerIndex = rs["id"];
					try
					{
						DbServer dbServer = createDbServerFromRS(rs);
						// The admin password is stored as cleartext when DumpEnv.IsSecurePasswords
						// is set and as hidden otherwise.
						dbServer.dbAdmin = new DbAdmin
						{
							name = rs["admin_login"],
							password = new Password(rs["admin_password"], DumpEnv.IsSecurePasswords ? PasswordType.cleartext : PasswordType.hidden)
						};
						
						dbServers.Add(dbServerIndex, dbServer);
						DumpEnv.addDebug(String.Format("Found database server with id '{0}': type={1}, host={2}, port={3}", dbServerIndex, dbServer.type, dbServer.host, dbServer.port));
					}
					catch (Exception e)
					{
						DumpEnv.addWarning(String.Format("Could not load db server with id '{0}'", dbServerIndex), e.Message);
					}
				}
			}
			return dbServers;
		}

        /// <summary>
        /// Returns dictionary of dictionaries of parameters (per server id)
        /// </summary>
        /// <returns>Dictionary of dictionaries of parameters (per server id)</returns>
        public Dictionary<string, Dictionary<string, string>> GetDbServersParameters()
        {
            // A server with no parameters_id gets an empty dictionary, while one whose parameter
            // query fails gets no entry at all, so not every server id need be present.
            Dictionary<string, Dictionary<string, string>> DbServersParameters = new Dictionary<string, Dictionary<string, string>>();
            using (PSASQLRecordSet rs = Db.query("SELECT id, parameters_id FROM DatabaseServers"))
            {
                while (rs.next())
                {
                    string serverId = rs["id"];
                    string parametersId = rs["parameters_id"];
                    Dictionary<string, string> parameters = new Dictionary<string, string>();

                    if (String.IsNullOrEmpty(parametersId))
                    {
                        DbServersParameters[serverId] = parameters;
                        continue;
                    }

                    try
                    {
                      
                        using (PSASQLRecordSet prs = Db.query("SELECT parameter, value FROM Parameters WHERE id = ?", parametersId))
                        {
                            while (prs.next())
                            {
                                parameters[prs["parameter"]] = prs["value"];
                            }
                        }
                        DbServersParameters[serverId] = parameters;
                    }
                    catch (Exception e)
                    {
                        DumpEnv.addWarning(String.Format("Cannot load parameters of database server #{0}", serverId), e.Message);
                    }
                }
            }
            return DbServersParameters;            
        }

		/// <summary>
		/// Reads only the type, host and port columns, so the caller's row must carry them, which
		/// is why the site query selects them from DatabaseServers.
		/// </summary>
		static private DbServer createDbServerFromRS(PSASQLRecordSet rs)
		{
			return new DbServer
			{
				type = new DatabaseTypeEntity(rs.getEnum<DatabaseType>("type")),
				host = rs["host"],
				port = rs["port"]					
			};
		}

        /// <summary>
        /// Matches rules on login and databaseId and replaces remoteAccessRules with the result, an
        /// empty list when no rules exist; a user whose query fails is left unchanged and gets a
        /// debug trace plus a warning.
        /// </summary>
        private void dumpRemoteAccessRules(List<DbUser> dbUsers, int databaseId)
        {
            foreach (DbUser user in dbUsers)
            {
                try
                {
                    List<RuleItem> rules = new List<RuleItem>();
                    using (PSASQLRecordSet rs = Db.query(
                        "SELECT r.type AS type, r.ipAddress AS ipAddress, r.mask AS ipSubnetMask " +
                        "FROM db_users AS u " +
                        "INNER JOIN DatabaseUserRemoteAccessRules AS r " +
                        "ON u.id = r.databaseUserId " +
                        "WHERE u.login = '?' AND u.db_id = ?", user.name, databaseId))
                    {
                        while (rs.next())
                        {
                            // A type that AccessTypeEntity.Parse rejects, or an address CIpAddress
                            // rejects, discards all rules of that user, not just this row.
                            rules.Add(new RuleItem
                                          {
                                              accessType = AccessTypeEntity.Parse(rs["type"]),
                                              ipAddress = new CIpAddress(rs["ipAddress"]),
                                              ipSubnetMask = rs["ipSubnetMask"]
                                          });
                        }
                    }
                    user.remoteAccessRules = rules;
                }
                catch (Exception e)
                {
                    DumpEnv.addDebug(String.Format("Cannot backup remote access rules for user '{0}'", user.name), e.ToString());
                    DumpEnv.addWarning(String.Format("Cannot backup remote access rules for user '{0}'", user.name), e.Message);
                }
            }
        }
    }
}
