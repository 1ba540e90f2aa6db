using System;
using System.Collections;
using System.IO;
using Microsoft.Web.Administration;

namespace ASPNETConfigure
{
	//-------------------------------------------------------------------------------------------
	// ASPNETIISConfiguration class
	/// <summary>
	/// A site's ASP.NET in IIS: the framework version and bitness of its root application's pool,
	/// and the folders whose web.config files are its configuration levels, from the site's root
	/// down to the web path given.
	/// </summary>
	class ASPNETIISConfiguration
	{
		public class DirEntry
		{
			public string WebDir;
			public string PhysicalDir;

			public DirEntry(string webDir, string physicalDir)
			{
				WebDir = webDir;
				PhysicalDir = physicalDir;
			}
		}

		string m_siteName;
		string m_webPath;

		public ASPNETIISConfiguration(string siteName, string webPath)
		{
			m_siteName = siteName;
			m_webPath = webPath == null ? "" : webPath.Replace('\\', '/').Trim('/');
		}

		Site getSite(ServerManager manager)
		{
			Site site = manager.Sites[m_siteName];
			if (site == null)
				throw new Exception("Site " + m_siteName + " is not found in IIS");
			return site;
		}

		ApplicationPool getPool(ServerManager manager)
		{
			ApplicationPool pool = manager.ApplicationPools[getSite(manager).Applications["/"].ApplicationPoolName];
			if (pool == null)
				throw new Exception("The application pool of site " + m_siteName + " is not found in IIS");
			return pool;
		}

		/// <summary>
		/// major.minor of the pool's managed runtime; throws when the pool runs no managed code.
		/// </summary>
		public Version FrameworkVersion
		{
			get
			{
				using (ServerManager manager = new ServerManager())
				{
					string version = getPool(manager).ManagedRuntimeVersion;
					if (version == "")
						throw new Exception("Site " + m_siteName + " runs no ASP.NET");
					return new Version(version.TrimStart('v'));
				}
			}
			set
			{
				using (ServerManager manager = new ServerManager())
				{
					getPool(manager).ManagedRuntimeVersion = "v" + value.ToString(2);
					manager.CommitChanges();
				}
			}
		}

		public bool Framework64
		{
			get
			{
				using (ServerManager manager = new ServerManager())
					return !getPool(manager).Enable32BitAppOnWin64;
			}
			set
			{
				using (ServerManager manager = new ServerManager())
				{
					getPool(manager).Enable32BitAppOnWin64 = !value;
					manager.CommitChanges();
				}
			}
		}

		/// <summary>
		/// Whether the site can run that version: it is installed.
		/// </summary>
		public bool checkVersion(Version ver)
		{
			return Array.IndexOf(ASPNETConfiguration.FrameworkInstalledVersions, ver) >= 0;
		}

		/// <summary>
		/// The site's root (WebDir is the site's name), then one entry for each folder of the web
		/// path.
		/// </summary>
		public ICollection DirectoriesStack
		{
			get
			{
				ArrayList stack = new ArrayList();
				using (ServerManager manager = new ServerManager())
				{
					Site site = getSite(manager);
					stack.Add(new DirEntry(m_siteName, getPhysicalPath(site, "")));
					string webPath = "";
					foreach (string dir in m_webPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
					{
						webPath += "/" + dir;
						stack.Add(new DirEntry(dir, getPhysicalPath(site, webPath)));
					}
				}
				return stack;
			}
		}

		/// <summary>
		/// The folder of a web path ("" or "/a/b"): below the deepest virtual directory that holds it.
		/// </summary>
		static string getPhysicalPath(Site site, string webPath)
		{
			string found = null;
			int length = -1;
			foreach (Application application in site.Applications)
			{
				foreach (VirtualDirectory directory in application.VirtualDirectories)
				{
					string path = (application.Path.TrimEnd('/') + directory.Path).TrimEnd('/');
					if ((string.Equals(webPath, path, StringComparison.OrdinalIgnoreCase) || webPath.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)) && path.Length > length)
					{
						found = Path.Combine(Environment.ExpandEnvironmentVariables(directory.PhysicalPath), webPath.Substring(path.Length).TrimStart('/'));
						length = path.Length;
					}
				}
			}
			if (found == null)
				throw new Exception("No virtual directory of site " + site.Name + " holds " + webPath);
			return found;
		}
	}
}
