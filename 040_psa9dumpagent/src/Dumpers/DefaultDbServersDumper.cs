/*
 * Loads every registered database server (id, type, host, port) once, in the constructor, into a
 * map keyed by server id. getDefaultsWithoutCredentials then uses that map to resolve the ids held
 * under the default MySQL and MSSQL setting names into schema DbServer entries.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent.Dumpers
{
    internal sealed class DefaultDbServersDumper: Dumper
    {
        /// <summary>
        /// Filled once by loadDbServers during construction and only read after that.
        /// </summary>
        Dictionary<string, DbServer> m_dbServers;
        public DefaultDbServersDumper(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        {
            loadDbServers();
        }

        /// <summary>
        /// Adds the MySQL default first and the MSSQL default second, leaving out a key that is
        /// missing or an id that is not registered. Returns null instead of an empty container when
        /// neither one resolves.
        /// </summary>
        public DbServers getDefaultsWithoutCredentials(IDictionary<string, string> nameValueTableData)
        {
            List<DbServer> servers = new List<DbServer>(3);
            if (nameValueTableData.ContainsKey("default_server_mysql") && m_dbServers.ContainsKey(nameValueTableData["default_server_mysql"]))
                servers.Add(m_dbServers[nameValueTableData["default_server_mysql"]]);
            if (nameValueTableData.ContainsKey("default_server_mssql") && m_dbServers.ContainsKey(nameValueTableData["default_server_mssql"]))
                servers.Add(m_dbServers[nameValueTableData["default_server_mssql"]]);
            if (servers.Count == 0)
                return null;
            DbServers dbServers = new DbServers();
            dbServers.dbServer = servers;
            return dbServers;
        }

        private void loadDbServers()
        {
            DumpEnv.addDebug("DefaultDbServersDumper: Collecting registered database servers...");

            Dictionary<string, DbServer> dbServers = new Dictionary<string, DbServer>();
            using (PSASQLRecordSet servers = Db.query("SELECT `id`, `type`, `host`, `port` FROM DatabaseServers"))
            {

                while (servers.next())
                {
                    DbServer x = new DbServer();
                    x.type = new DatabaseTypeEntity(servers.getEnum<DatabaseType>("type"));
                    x.host = servers["host"];
                    x.port = servers["port"];

                    // Dictionary.Add throws on a duplicate id, which would make the constructor
                    // fail.
                    dbServers.Add(servers["id"], x);
                    DumpEnv.addDebug(string.Format("Found database server with id '{0}': type={1}, host={2}, port={3}",
                        servers["id"], x.type, x.host, x.port));
                }
            }

            m_dbServers = dbServers;
        }
    }
}
