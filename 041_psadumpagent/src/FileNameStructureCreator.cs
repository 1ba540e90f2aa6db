using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using psadumpschema;

namespace psadumpagent
{
	/// <summary>
	/// Where each object of a dump is kept in the repository, and the names of its files. The
	/// admin and the server are at the top; a reseller is under its owner in
	/// resellers/&lt;login&gt;, a client in clients/&lt;login&gt;, a domain in
	/// domains/&lt;ascii name&gt;, a site under its webspace in sites/&lt;ascii name&gt;, a database
	/// under its owner in databases/&lt;name&gt;_&lt;id&gt;; the hosting of a domain is kept with
	/// the domain. A file is named &lt;profile&gt;_&lt;prefix&gt;_&lt;label&gt;&lt;extension&gt;,
	/// e.g. backup_info_2401311200.xml, where the label is the time the dump was started
	/// (yyMMddHHmm), and for an incremental dump the creation date given for it, "_", then that
	/// time.
	/// </summary>
	public class FileNameStructureCreator
	{
		/// <summary>
		/// Taken once a process, so that every creator of one dump gives the same names.
		/// </summary>
		private static readonly string s_startTime = DateTime.Now.ToString("yyMMddHHmm", CultureInfo.InvariantCulture);

		/// <summary>
		/// The content indexes registered for an object: index file path to index name.
		/// </summary>
		public class IndexData
		{
			public Dictionary<string, string> pathName = new Dictionary<string, string>();
		}

		private readonly string m_profileName;
		private readonly string m_label;
		private readonly ConditionalWeakTable<object, string> m_paths = new ConditionalWeakTable<object, string>();
		private readonly ConditionalWeakTable<object, IndexData> m_indexes = new ConditionalWeakTable<object, IndexData>();

		/// <summary>
		/// The profile's id and the file of the last dumps take no part in the names.
		/// </summary>
		public FileNameStructureCreator(string profileName, string profileId, string incrementalCreationDate, string lastDumpsFile)
		{
			m_profileName = string.IsNullOrEmpty(profileName) ? "backup" : profileName;
			m_label = string.IsNullOrEmpty(incrementalCreationDate) ? s_startTime : incrementalCreationDate + "_" + s_startTime;
		}

		#region Registration

		public void RegistryAdminObjectPath(Admin admin, string parentPath)
		{
			register(admin, parentPath);
		}

		public void RegistryServerObjectPath(Server server, string parentPath)
		{
			register(server, parentPath);
		}

		public void RegistryResellerObjectPath(Reseller reseller, object owner)
		{
			register(reseller, join(GetObjectPath(owner), "resellers", reseller.name));
		}

		public void RegistryClientObjectPath(Client client, object owner)
		{
			register(client, join(GetObjectPath(owner), "clients", client.name));
		}

		public void RegistryDomainObjectPath(Site domain, object owner)
		{
			register(domain, join(GetObjectPath(owner), "domains", domain.ascName ?? domain.name));
		}

		/// <summary>
		/// A site of a webspace is under the webspace's domain, or under the owner when the
		/// webspace has no path yet.
		/// </summary>
		public void RegistrySiteObjectPath(Site site, Domain webspace, object owner)
		{
			string parent;
			if (webspace == null || !m_paths.TryGetValue(webspace, out parent))
				parent = GetObjectPath(owner);
			register(site, join(parent, "sites", site.ascName ?? site.name));
		}

		public void RegistryPhostingObjectPath(object phosting, string domainId, Site domain)
		{
			register(phosting, GetObjectPath(domain));
		}

		public void RegistryDatabaseObjectPath(Database database, string databaseId, string dbServerId, object contentOwner)
		{
			register(database, join(GetObjectPath(contentOwner), "databases", database.name + "_" + databaseId));
		}

		private void register(object dumpObject, string path)
		{
			if (dumpObject == null)
				throw new ArgumentNullException("dumpObject");
			m_paths.Remove(dumpObject);
			m_paths.Add(dumpObject, path ?? string.Empty);
		}

		private static string join(string parent, string kind, string name)
		{
			return (string.IsNullOrEmpty(parent) ? string.Empty : parent + "/") + kind + "/" + name;
		}

		public void RegistryContentIndex(object owner, string indexFilePath, string name)
		{
			m_indexes.GetOrCreateValue(owner).pathName[indexFilePath] = name;
		}

		#endregion

		#region Names

		public bool IsObjectPathRegistered(object dumpObject)
		{
			string path;
			return dumpObject != null && m_paths.TryGetValue(dumpObject, out path);
		}

		/// <summary>
		/// The folder of a registered object, relative to the repository ("" at the top).
		/// </summary>
		public string GetObjectPath(object dumpObject)
		{
			if (dumpObject == null)
				throw new ArgumentNullException("dumpObject");
			string path;
			if (!m_paths.TryGetValue(dumpObject, out path))
				throw new BUException(string.Format("The place of {0} in the dump is not registered", dumpObject.GetType().Name));
			return path;
		}

		/// <summary>
		/// The name of an object's file with the given prefix and extension ("" for none), with
		/// the object's folder before it when withPath is set.
		/// </summary>
		public string GetObjectContentFileName(object dumpObject, string prefix, string extension, bool withPath)
		{
			string name = string.Format("{0}_{1}_{2}{3}", m_profileName, prefix, m_label, extension);
			if (!withPath)
				return name;
			string path = GetObjectPath(dumpObject);
			return path.Length == 0 ? name : path + "/" + name;
		}

		public IndexData GetObjectIndexData(object owner)
		{
			IndexData indexData;
			return owner != null && m_indexes.TryGetValue(owner, out indexData) ? indexData : null;
		}

		#endregion
	}
}
