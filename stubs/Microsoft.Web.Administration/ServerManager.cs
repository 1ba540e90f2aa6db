// Stand-in for IIS's Microsoft.Web.Administration (ServerManager, sites, applications, virtual
// directories, application pools), which this machine lacks. It reads and writes the files of
// IIS's configuration folder, SystemDirectory\inetsrv\config (applicationHost.config,
// administration.config), and a site's web.config in the folder that a virtual path maps to.
// Where Environment.SystemDirectory is empty (Mono), the system folder is SystemRoot\System32,
// SystemRoot being the value in HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion (stubs/setup
// writes it). No server runs: changes take effect in the files only.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Microsoft.Web.Administration
{
	/// <summary>
	/// Keeps one Configuration per file, loaded the first time it is asked for and held for the
	/// manager's life, so edits made through Sites, ApplicationPools, their defaults and any
	/// web.config collect in memory until CommitChanges saves each loaded file. A web.config is
	/// found by mapping the site's virtual path through the deepest virtual directory that holds
	/// it; an unknown site or an unmapped path throws ArgumentException.
	/// </summary>
	public sealed class ServerManager : IDisposable
	{
		readonly string configDirectory;
		Configuration applicationHost;
		Configuration administration;
		readonly Dictionary<string, Configuration> webConfigurations = new Dictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);

		public ServerManager()
		{
			string systemDirectory = Environment.SystemDirectory;
			if (systemDirectory == "")
				systemDirectory = Path.Combine((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "SystemRoot", null) ?? "", "System32");
			configDirectory = Path.Combine(systemDirectory, "inetsrv", "config");
		}

		public Configuration GetApplicationHostConfiguration()
		{
			return applicationHost ?? (applicationHost = new Configuration(Path.Combine(configDirectory, "applicationHost.config")));
		}

		public Configuration GetAdministrationConfiguration()
		{
			return administration ?? (administration = new Configuration(Path.Combine(configDirectory, "administration.config")));
		}

		/// <summary>
		/// The web.config of the folder that the site's virtual path maps to.
		/// </summary>
		public Configuration GetWebConfiguration(string siteName, string virtualPath)
		{
			string file = Path.Combine(PhysicalPath(siteName, virtualPath), "web.config");
			Configuration configuration;
			if (!webConfigurations.TryGetValue(file, out configuration))
				webConfigurations[file] = configuration = new Configuration(file);
			return configuration;
		}

		public SiteCollection Sites
		{
			get { return GetApplicationHostConfiguration().Root<SiteCollection>("system.applicationHost/sites"); }
		}

		public SiteDefaults SiteDefaults
		{
			get { return GetApplicationHostConfiguration().Root<SiteDefaults>("system.applicationHost/sites/siteDefaults"); }
		}

		public ApplicationPoolCollection ApplicationPools
		{
			get { return GetApplicationHostConfiguration().Root<ApplicationPoolCollection>("system.applicationHost/applicationPools"); }
		}

		public ApplicationPoolDefaults ApplicationPoolDefaults
		{
			get { return GetApplicationHostConfiguration().Root<ApplicationPoolDefaults>("system.applicationHost/applicationPools/applicationPoolDefaults"); }
		}

		/// <summary>
		/// Writes every file whose content changed.
		/// </summary>
		public void CommitChanges()
		{
			// Unlike IIS, whose configuration turns read-only once committed, this stub keeps its
			// loaded files, so they can be changed and committed again.
			if (applicationHost != null)
				applicationHost.Save();
			if (administration != null)
				administration.Save();
			foreach (Configuration configuration in webConfigurations.Values)
				configuration.Save();
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// The deepest virtual directory of the site that holds the path, with the rest of the
		/// path below its physical folder.
		/// </summary>
		string PhysicalPath(string siteName, string virtualPath)
		{
			Site site = Sites[siteName];
			if (site == null)
				throw new ArgumentException("Site not found: " + siteName);
			string path = "/" + virtualPath.Replace('\\', '/').Trim('/');
			string found = null;
			int foundLength = -1;
			foreach (Application application in site.Applications)
			{
				foreach (VirtualDirectory directory in application.VirtualDirectories)
				{
					string full = "/" + (application.Path.Trim('/') + "/" + directory.Path.Trim('/')).Trim('/');
					bool holds = full == "/" || string.Equals(path, full, StringComparison.OrdinalIgnoreCase)
						|| path.StartsWith(full + "/", StringComparison.OrdinalIgnoreCase);
					if (holds && full.Length > foundLength)
					{
						found = Path.Combine(Environment.ExpandEnvironmentVariables(directory.PhysicalPath), path.Substring(full.Length).TrimStart('/'));
						foundLength = full.Length;
					}
				}
			}
			if (found == null)
				throw new ArgumentException("No virtual directory of " + siteName + " holds " + virtualPath);
			return found;
		}
	}

	public sealed class Site : ConfigurationElement
	{
		public string Name
		{
			get { return (string)this["name"]; }
			set { this["name"] = value; }
		}

		public ApplicationCollection Applications
		{
			get { return (ApplicationCollection)GetCollection(typeof(ApplicationCollection)); }
		}
	}

	public sealed class Application : ConfigurationElement
	{
		public string Path
		{
			get { return (string)this["path"]; }
			set { this["path"] = value; }
		}

		public string ApplicationPoolName
		{
			get { return (string)this["applicationPool"]; }
			set { this["applicationPool"] = value; }
		}

		public VirtualDirectoryCollection VirtualDirectories
		{
			get { return (VirtualDirectoryCollection)GetCollection(typeof(VirtualDirectoryCollection)); }
		}
	}

	public sealed class VirtualDirectory : ConfigurationElement
	{
		public string Path
		{
			get { return (string)this["path"]; }
			set { this["path"] = value; }
		}

		public string PhysicalPath
		{
			get { return (string)this["physicalPath"]; }
			set { this["physicalPath"] = value; }
		}
	}

	public sealed class ApplicationPool : ConfigurationElement
	{
		public string Name
		{
			get { return (string)this["name"]; }
			set { this["name"] = value; }
		}

		public string ManagedRuntimeVersion
		{
			get { return Xml.HasAttribute("managedRuntimeVersion") ? (string)this["managedRuntimeVersion"] : "v4.0"; }
			set { this["managedRuntimeVersion"] = value; }
		}

		public bool Enable32BitAppOnWin64
		{
			get { return (bool)this["enable32BitAppOnWin64"]; }
			set { this["enable32BitAppOnWin64"] = value; }
		}
	}

	public sealed class SiteDefaults : ConfigurationElement
	{
	}

	public sealed class ApplicationPoolDefaults : ConfigurationElement
	{
	}

	public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
	{
		public new Site this[string name]
		{
			get { return Find(this, site => site.Name, name); }
		}

		internal static T Find<T>(IEnumerable<T> items, Func<T, string> key, string value)
		{
			foreach (T item in items)
			{
				if (string.Equals(key(item), value, StringComparison.OrdinalIgnoreCase))
					return item;
			}
			return default(T);
		}
	}

	public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
	{
		public new Application this[string path]
		{
			get { return SiteCollection.Find(this, application => application.Path, path); }
		}
	}

	public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
	{
		public new VirtualDirectory this[string path]
		{
			get { return SiteCollection.Find(this, directory => directory.Path, path); }
		}
	}

	public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
	{
		public new ApplicationPool this[string name]
		{
			get { return SiteCollection.Find(this, pool => pool.Name, name); }
		}
	}
}
