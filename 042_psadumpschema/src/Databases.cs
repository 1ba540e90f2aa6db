/*
 * Models databases, their users and the servers they run on. Databases holds database entries plus
 * a separate list of users under a dbusers container. Each Database carries its identity, type,
 * server, charset and collation, content, its own user list and related sites. DbUser groups login
 * data, allowed hosts, remote access rules and privileges. DbServer gives the host, port and admin
 * login, and OdbcDsn describes one ODBC data source by name, driver and connection string.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Databases, Database, DbUser, DbUserPrivileges <<

	public class Databases
	{
		[PSAXmlElement]
		public List<Database> database;

		/// <summary>
		/// Users here sit under a dbusers container, separate from the dbuser list that each
		/// Database holds.
		/// </summary>
		[PSAXmlContainerElement( "dbusers", "dbuser" )]
		public List<DbUser> dbusers;
	}

	public class Database
	{
		public Database( string name )
		{
			this.name = name;
		}

		[PSAXml]
		public string name;

		[PSAXml]
		public DatabaseTypeEntity type;

		[PSAXml]
		public string guid;

		[PSAXml]
		public string id;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml( "custom-host" )]
		public string customHost;

		[PSAXml( "owner-guid" )]
		public string ownerGuid;

		[PSAXml]
		public string version;

		[PSAXml]
		public string charset;

		[PSAXml]
		public string collation;

		[PSAXml( "aps-registry-id" )]
		public ApsRegistryId apsRegistryId;

		[PSAXml( "db-existent" )]
		public string dbExistent;

		[PSAXml]
		public string prefix;

		// Additional elements

		[PSAXmlElement]
		public Content content;

		[PSAXmlElement( "db-server" )]
		public DbServer dbServer;

		/// <summary>
		/// An untagged field that names the default user by id. DbUser also carries its own default
		/// flag, isDefault.
		/// </summary>
		public string defaultUserId;

		[PSAXmlElement]
		public List<DbUser> dbuser;

		// Related sites
		[PSAXmlContainerElement( "related-sites", "related-site", true )]
		public List<RelatedSite> relatedSites;

	}

	public class DbUser
	{
		[PSAXml]
		public string name;
		[PSAXml]
		public string id;

		[PSAXmlElement]
		public Password password;

		[PSAXmlElement]
		public List<string> accesshost;

		[PSAXmlElement( "db-server" )]
		public DbServer dbServer;

		[PSAXmlContainerElement( "remote-access-rules", "rule-item" )]
		public List<RuleItem> remoteAccessRules;

		/// <summary>
		/// Allowed hosts sit under an acl container, separate from the accesshost list above.
		/// </summary>
		[PSAXmlContainerElement( "acl", "allowed-host" )]
		public List<string> acl;

		[PSAXmlContainerElement( "privileges", "privilege" )]
		public List<DbUserPrivilege> privileges;

		[PSAXml( "default" )]
		public CBoolean isDefault;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml( "aps-registry-id" )]
		public ApsRegistryId apsRegistryId;

		[PSAXml( "db-user-existent" )]
		public string dbUserExistent;

		[PSAXml]
		public string role;
	}

	public sealed class RuleItem
	{
		[PSAXml( "type" )]
		public AccessTypeEntity accessType;

		/// <summary>
		/// The address is typed as CIpAddress, while the subnet mask stays a plain string.
		/// </summary>
		[PSAXml( "ip-address" )]
		public CIpAddress ipAddress;

		[PSAXml( "ip-subnet-mask" )]
		public string ipSubnetMask;
	}

	public class DbUserPrivilege
	{
		[PSAXml( "name" )]
		public string name;

		[PSAXml( "granted" )]
		public CBoolean granted;
	}

	public class OdbcDsn
	{
		[PSAXml]
		public string name;

		[PSAXmlElement]
		public string description;

		[PSAXmlElement]
		public string driver;

		[PSAXmlElement( "connection-string" )]
		public string connectionString;
	}

	#endregion

	public class DbServers
	{
		[PSAXmlElement( "db-server" )]
		public List<DbServer> dbServer;
	}

	public class DbServer
	{
		[PSAXml]
		public DatabaseTypeEntity type;

		[PSAXml( "default" )]
		public CBoolean Default;

		/// <summary>
		/// Host and port are both strings, so the port is not checked as a number here.
		/// </summary>
		[PSAXmlElement]
		public string host;

		[PSAXmlElement]
		public string port;

		[PSAXmlElement( "db-admin" )]
		public DbAdmin dbAdmin;
	}

	public class DbAdmin
	{
		[PSAXml]
		public string name;

		[PSAXmlElement]
		public Password password;
	}
}
