using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace ASPNETConfigure {
	/// <summary>
	/// The ASP.NET settings (system.web, connectionStrings) of one configuration level over the
	/// levels above it. Every document loaded before the last one (the framework's machine.config
	/// and web.config with their .default copies, a site's upper folders) is inherited; the last
	/// document loaded is this level: save() writes this level's own values into it, and the caller
	/// saves the document.
	/// </summary>
	public class ASPNETConfiguration {
		// ASP.NET versions with the build of their runtime; 3.0 and 3.5 run on 2.0, 4.x on 4.0.
		static readonly Version[] s_aspNetVersions = { new Version(1, 0, 3705, 0), new Version(1, 1, 4322), new Version(2, 0, 50727), new Version(4, 0, 30319) };

		// The settings kept as attributes of system.web's elements: "element/attribute".
		static readonly string[] s_attributes = { "customErrors/mode", "compilation/debug", "compilation/defaultLanguage",
			"compilation/tempDirectory", "globalization/requestEncoding", "globalization/responseEncoding",
			"globalization/fileEncoding", "globalization/culture", "globalization/uiCulture", "trust/level",
			"authentication/mode", "sessionState/timeout" };
		// allowOverride of the <location> that holds the trust level.
		const string AllowOverride = "location/allowOverride";
		const string TrustLocation = "/configuration/location[not(@path) or @path='' or @path='.'][system.web/trust]";

		Dictionary<string, string> m_inherited = new Dictionary<string, string>();
		Dictionary<string, string> m_own = new Dictionary<string, string>();
		NameValueCollection m_connStrings = new NameValueCollection();
		NameValueCollection m_connStringsInherited = new NameValueCollection();
		NameValueCollection m_customErrors = new NameValueCollection();
		NameValueCollection m_customErrorsInherited = new NameValueCollection();
		List<string> m_trustLevels = new List<string>();
		XmlDocument m_doc;

		#region framework folders

		/// <summary>
		/// The versions (major.minor) whose folder holds a CONFIG\machine.config, lowest first.
		/// </summary>
		public static Version[] FrameworkInstalledVersions {
			get {
				List<Version> versions = new List<Version>();
				string root = getFrameworkRoot(false);
				if (Directory.Exists(root)) {
					foreach (string dir in Directory.GetDirectories(root, "v*")) {
						Version ver;
						if (File.Exists(Path.Combine(dir, "CONFIG", "machine.config"))
							&& Version.TryParse(Path.GetFileName(dir).Substring(1), out ver)
							&& !versions.Contains(ver = convertAspNetVer(ver, false)))
							versions.Add(ver);
					}
				}
				versions.Sort();
				return versions.ToArray();
			}
		}

		/// <summary>
		/// Framework or Framework64 beside the folder that the registry's InstallRoot names.
		/// </summary>
		static string getFrameworkRoot(bool x64) {
			string installRoot = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NETFramework", "InstallRoot", null);
			if (installRoot == null)
				throw new Exception(".NET Framework is not installed");
			return Path.Combine(Path.GetDirectoryName(installRoot.TrimEnd('\\', '/')), x64 ? "Framework64" : "Framework");
		}

		public static string getFrameworkVerPath(Version ver) {
			return getFrameworkVerPath(ver, false);
		}

		static string getFrameworkVerPath(Version ver, bool x64) {
			return Path.Combine(getFrameworkRoot(x64), "v" + convertAspNetVer(ver, true).ToString(3));
		}

		/// <summary>
		/// The ASP.NET version that runs a framework version: with its runtime's build when full
		/// (2.0.50727), else major.minor (2.0); 3.5 gives 2.0, 4.8 gives 4.0.
		/// </summary>
		public static Version convertAspNetVer(Version ver, bool full) {
			Version found = null;
			foreach (Version v in s_aspNetVersions) {
				if (v.Major < ver.Major || (v.Major == ver.Major && v.Minor <= ver.Minor))
					found = v;
			}
			if (found == null)
				throw new ArgumentException("Unknown ASP.NET version " + ver);
			return full ? found : new Version(found.Major, found.Minor);
		}

		public static string getMachineConfigFilePath(Version ver) {
			return getMachineConfigFilePath(ver, false);
		}

		public static string getMachineConfigFilePath(Version ver, bool x64) {
			return Path.Combine(getFrameworkVerPath(ver, x64), "CONFIG", "machine.config");
		}

		public static string getWebConfigFilePath(Version ver) {
			return getWebConfigFilePath(ver, false);
		}

		public static string getWebConfigFilePath(Version ver, bool x64) {
			return Path.Combine(getFrameworkVerPath(ver, x64), "CONFIG", "web.config");
		}

		public static string getLocalConfigFilePath(string dir) {
			return Path.Combine(dir, "web.config");
		}

		public static bool checkEncoding(string name) {
			try {
				Encoding.GetEncoding(name);
				return true;
			}
			catch (ArgumentException) {
				return false;
			}
		}

		#endregion

		#region loading and saving

		/// <summary>
		/// Reads a file whose settings the documents loaded after it inherit.
		/// </summary>
		public void loadDefault(string file) {
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			load(doc);
		}

		/// <summary>
		/// Makes doc this level; the levels loaded before become inherited.
		/// </summary>
		public void load(XmlDocument doc) {
			foreach (KeyValuePair<string, string> value in m_own)
				m_inherited[value.Key] = value.Value;
			m_own.Clear();
			m_connStringsInherited = new NameValueCollection(m_connStrings);
			foreach (string status in m_customErrors)
				m_customErrorsInherited[status] = m_customErrors[status];
			m_customErrors.Clear();
			m_doc = doc;

			foreach (string key in s_attributes) {
				string[] name = key.Split('/');
				foreach (XmlElement element in select(doc, name[0])) {
					if (element.HasAttribute(name[1]))
						m_own[key] = element.GetAttribute(name[1]);
				}
			}
			foreach (XmlAttribute allow in doc.SelectNodes(TrustLocation + "/@allowOverride"))
				m_own[AllowOverride] = allow.Value;
			foreach (XmlElement item in doc.SelectNodes("/configuration/connectionStrings/*")) {
				if (item.Name == "clear")
					m_connStrings.Clear();
				else if (item.Name == "remove")
					m_connStrings.Remove(item.GetAttribute("name"));
				else if (item.Name == "add")
					m_connStrings[item.GetAttribute("name")] = item.GetAttribute("connectionString");
			}
			foreach (XmlElement error in select(doc, "customErrors/error"))
				m_customErrors[error.GetAttribute("statusCode")] = error.GetAttribute("redirect");
			foreach (XmlElement level in select(doc, "securityPolicy/trustLevel")) {
				if (!m_trustLevels.Contains(level.GetAttribute("name")))
					m_trustLevels.Add(level.GetAttribute("name"));
			}
		}

		/// <summary>
		/// Writes this level's own values into the document loaded last: what the level no longer
		/// sets is removed from it, with the elements left empty.
		/// </summary>
		public void save() {
			foreach (string key in s_attributes) {
				string[] name = key.Split('/');
				string value;
				if (m_own.TryGetValue(key, out value))
					element(name[0]).SetAttribute(name[1], value);
				else {
					foreach (XmlElement element in select(m_doc, name[0]).ToList()) {
						element.RemoveAttribute(name[1]);
						prune(element);
					}
				}
			}

			string allow;
			if (m_own.TryGetValue(AllowOverride, out allow)) {
				XmlElement trust = element("trust");
				if (trust.ParentNode.ParentNode.Name != "location")
					m_doc.DocumentElement.AppendChild(m_doc.CreateElement("location")).AppendChild(m_doc.CreateElement("system.web")).AppendChild(trust);
				((XmlElement)trust.ParentNode.ParentNode).SetAttribute("allowOverride", allow);
			}
			else {
				foreach (XmlElement location in m_doc.SelectNodes(TrustLocation))
					location.RemoveAttribute("allowOverride");
			}

			// Names of the levels above that this level drops or changes are removed first.
			XmlElement section = child(m_doc.DocumentElement, "connectionStrings");
			Dictionary<string, XmlElement> added = new Dictionary<string, XmlElement>();
			foreach (XmlElement item in section.SelectNodes("*").Cast<XmlElement>().ToList()) {
				if (item.Name == "add")
					added[item.GetAttribute("name")] = item;
				section.RemoveChild(item);
			}
			foreach (string name in m_connStringsInherited) {
				if (m_connStrings[name] != m_connStringsInherited[name])
					((XmlElement)section.AppendChild(m_doc.CreateElement("remove"))).SetAttribute("name", name);
			}
			foreach (string name in m_connStrings) {
				if (m_connStrings[name] == null || m_connStrings[name] == m_connStringsInherited[name])
					continue;
				XmlElement item;
				if (!added.TryGetValue(name, out item))
					item = m_doc.CreateElement("add");
				section.AppendChild(item);
				item.SetAttribute("name", name);
				item.SetAttribute("connectionString", m_connStrings[name]);
			}
			prune(section);

			XmlElement customErrors = element("customErrors");
			foreach (XmlElement error in customErrors.SelectNodes("error").Cast<XmlElement>().ToList())
				customErrors.RemoveChild(error);
			foreach (string status in m_customErrors) {
				XmlElement error = (XmlElement)customErrors.AppendChild(m_doc.CreateElement("error"));
				error.SetAttribute("statusCode", status);
				error.SetAttribute("redirect", m_customErrors[status]);
			}
			prune(customErrors);
		}

		/// <summary>
		/// Drops this level's own settings: the levels above decide again.
		/// </summary>
		public void reset() {
			m_own.Clear();
			m_connStrings = new NameValueCollection(m_connStringsInherited);
			m_customErrors.Clear();
		}

		/// <summary>
		/// The elements at system.web/path, also those in a &lt;location&gt; for this folder, in
		/// document order.
		/// </summary>
		static IEnumerable<XmlElement> select(XmlDocument doc, string path) {
			return doc.SelectNodes("/configuration/system.web/" + path + " | /configuration/location[not(@path) or @path='' or @path='.']/system.web/" + path).Cast<XmlElement>();
		}

		/// <summary>
		/// The last element of that name under system.web, made when there is none.
		/// </summary>
		XmlElement element(string name) {
			return select(m_doc, name).LastOrDefault() ?? child(child(m_doc.DocumentElement, "system.web"), name);
		}

		XmlElement child(XmlElement parent, string name) {
			return parent[name] ?? (XmlElement)parent.AppendChild(m_doc.CreateElement(name));
		}

		static void prune(XmlElement element) {
			while (element != null && element != element.OwnerDocument.DocumentElement && !element.HasAttributes && !element.HasChildNodes) {
				XmlElement parent = element.ParentNode as XmlElement;
				if (parent != null)
					parent.RemoveChild(element);
				element = parent;
			}
		}

		#endregion

		#region settings

		string get(string key) {
			string value;
			if (m_own.TryGetValue(key, out value) || m_inherited.TryGetValue(key, out value))
				return value;
			return "";
		}

		/// <summary>
		/// null leaves the value to the levels above.
		/// </summary>
		void set(string key, string value) {
			if (value == null)
				m_own.Remove(key);
			else
				m_own[key] = value;
		}

		/// <summary>
		/// The connection strings in force at this level (inherited ones included); a name set to
		/// the inherited value, or to null, is not written at this level.
		/// </summary>
		public NameValueCollection ConnectionStrings {
			get { return m_connStrings; }
		}

		public NameValueCollection ConnectionStringsInherited {
			get { return m_connStringsInherited; }
		}

		/// <summary>
		/// This level's own custom errors (status code, redirect).
		/// </summary>
		public NameValueCollection CustomErrors {
			get { return m_customErrors; }
		}

		public NameValueCollection CustomErrorsInherited {
			get { return m_customErrorsInherited; }
		}

		public string CustomErrorsMode {
			get { return get("customErrors/mode"); }
			set { set("customErrors/mode", value); }
		}

		public bool DebugMode {
			get { return get("compilation/debug").ToLower() == "true"; }
			set { set("compilation/debug", value ? "true" : "false"); }
		}

		public string DefaultLanguage {
			get { return get("compilation/defaultLanguage"); }
			set { set("compilation/defaultLanguage", value); }
		}

		public string TempDirectory {
			get { return get("compilation/tempDirectory"); }
			set { set("compilation/tempDirectory", value); }
		}

		public string RequestEncoding {
			get { return get("globalization/requestEncoding"); }
			set { set("globalization/requestEncoding", value); }
		}

		public string ResponseEncoding {
			get { return get("globalization/responseEncoding"); }
			set { set("globalization/responseEncoding", value); }
		}

		public string FileEncoding {
			get { return get("globalization/fileEncoding"); }
			set { set("globalization/fileEncoding", value); }
		}

		public string Culture {
			get { return get("globalization/culture"); }
			set { set("globalization/culture", value); }
		}

		public string UICulture {
			get { return get("globalization/uiCulture"); }
			set { set("globalization/uiCulture", value); }
		}

		public string TrustLevel {
			get { return get("trust/level"); }
			set { set("trust/level", value); }
		}

		public string TrustLevelInherited {
			get {
				string value;
				return m_inherited.TryGetValue("trust/level", out value) ? value : "";
			}
		}

		/// <summary>
		/// The trust levels that the securityPolicy of every level names.
		/// </summary>
		public string[] TrustLevels {
			get { return m_trustLevels.ToArray(); }
		}

		/// <summary>
		/// Whether the folders below may set another trust level (allowOverride of the
		/// &lt;location&gt; that holds it; true when not set).
		/// </summary>
		public bool LocationAllowOverride {
			get { return get(AllowOverride).ToLower() != "false"; }
			set { set(AllowOverride, value ? "true" : "false"); }
		}

		public string AuthenticationMode {
			get { return get("authentication/mode"); }
			set { set("authentication/mode", value); }
		}

		/// <summary>
		/// Minutes (0 when no level sets it).
		/// </summary>
		public int SessionTimeout {
			get {
				int timeout;
				int.TryParse(get("sessionState/timeout"), out timeout);
				return timeout;
			}
			set { set("sessionState/timeout", value.ToString()); }
		}

		#endregion
	}
}
