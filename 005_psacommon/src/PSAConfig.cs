/*
 * Reads and writes configuration values under one fixed HKEY_LOCAL_MACHINE key, always through the
 * 32-bit registry view, and reads a few install directories from other keys. The Debug flag is
 * read once, when the type is first used, and can be overridden in memory afterwards. Getters that
 * use ?. return null or a default when the key is absent. Getters without it turn any failure,
 * including a missing key, into an Exception whose message names the setting. Setters open the key
 * for writing. The file also defines the LogType levels that Log routes on and the SpamFilterModes
 * values.
 */
using System;
using Microsoft.Win32;

namespace psacommon
{
	/// <summary>
	/// Summary description for PSAConfig.
	/// </summary>
	public class PSAConfig
	{
		protected static bool m_DebugMode = false;

		// static constructor for initializing static props
		static PSAConfig()
		{
			try
			{
				m_DebugMode = false;
				// The value is unboxed as int, so a value that is not a DWORD throws, and the
				// catch leaves debug mode off.
				object debug = OpenConfigKey(false)?.GetValue("Debug");
				if ( debug != null )
					m_DebugMode = 0 != (int)debug;
			}
			catch // unexist debug value, registry broken?, etc
			{
				// do nothing
			}
		}

		/// <summary>
		/// Log reads this on every Info and Result write, so setting it takes effect immediately
		/// for the whole process.
		/// </summary>
		public static bool DebugMode 
		{
			set { m_DebugMode = value; }
			get { return m_DebugMode; }
		}

		#region Zalnotor Config access

		protected static string ConfigKeyRoot
		{
			get { return @"SOFTWARE\Zalnotor\PSA Config\Config"; }
		}

		protected static RegistryKey OpenConfigKey(bool writable)
		{
			// Because of Registry32, on 64-bit Windows the path resolves to the WOW6432Node copy
			// of the key.
			return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(ConfigKeyRoot,writable);
		}

		public static SpamFilterModes SpamFilterMode
		{
			get 
			{
				// A missing key or value gives Disabled. A stored DWORD is unboxed directly to the
				// enum, which works because the enum's underlying type is int.
				object protection = OpenConfigKey(false)?.GetValue("SpamFilterMode");
				if (protection == null)
					protection = SpamFilterModes.Disabled;
				return (SpamFilterModes)protection;
			}
			set 
			{ 
				RegistryKey key = OpenConfigKey(true);
				// The value is stored as an int so the getter's unboxing cast succeeds.
				key.SetValue("SpamFilterMode",(int)value);
			}
		}

		public static string SpamFilterUserConfigsPath
		{
			get
			{
				object path = OpenConfigKey(false)?.GetValue("SpamFilterUserConfigsPath");
				return (string)path;
			}
			set
			{
				RegistryKey key = OpenConfigKey(true);
				key.SetValue("SpamFilterUserConfigsPath",value);
			}
		}

		public static string SpamFilterUserConfigTemplateFile
		{
			get
			{
				object path = OpenConfigKey(false)?.GetValue("SpamFilterUserConfigTemplateFile");
				return (string)path;
			}
			set
			{
				RegistryKey key = OpenConfigKey(true);
				key.SetValue("SpamFilterUserConfigTemplateFile",value);
			}
		}

		public static int MaxSpamSize
		{
			get 
			{
				// A missing value gives 0. The same default applies to MaxSpamThreads.
				object maxMas = OpenConfigKey(false)?.GetValue("MaxSpamMailSize");
				if (maxMas==null)
					maxMas = 0;
				return (int)maxMas;
			}
			set 
			{ 
				RegistryKey key = OpenConfigKey(true);
				key.SetValue("MaxSpamMailSize",value);
			}
		}

		public static int MaxSpamThreads
		{
			get 
			{
				object maxMas = OpenConfigKey(false)?.GetValue("MaxSpamThreads");
				if (maxMas==null)
					maxMas = 0;
				return (int)maxMas;
			}
			set 
			{ 
				RegistryKey key = OpenConfigKey(true);
				key.SetValue("MaxSpamThreads",value);
			}
		}

		public static string PerlDirectory
		{
			get 
			{ 
				try
				{
					// Reads the CurrentVersion name and then opens the subkey of that name to take
					// its default value. Any missing key yields a NullReferenceException, which
					// the catch wraps.
					string perlVers = (string)RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\ActiveState\ActivePerl").GetValue("CurrentVersion");
					return (string)RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\ActiveState\ActivePerl\"+perlVers).GetValue(""); 
				}
				catch(Exception ex)
				{
					throw new Exception("Unable get perl directory: "+ex.Message,ex);
				}
			}
		}

		public static string ZalnotorPerlDirectory
		{
			get 
			{ 
				try
				{
					return (string)RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Zalnotor\Installer\ElratixPerl").GetValue("INSTALLDIR"); 
				}
				catch(Exception ex)
				{
					throw new Exception("Unable get perl directory: "+ex.Message,ex);
				}
			}
		}

		public static string SpamAssassinDirectory
		{
			get
			{
				try
				{
					return (string)RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\ZALNOTOR\Installer\SpamAssassin").GetValue("INSTALLDIR");
				}
				catch(Exception ex)
				{
					throw new Exception("Unable get SpamAssassin directory: "+ex.Message,ex);
				}
			}
		}

		public static string ProductAdminDirectory
		{
			get
			{
				// If ProductRootDirectory returns null, Path.Combine throws ArgumentNullException.
				// The same applies to ProductPrivateTempDirectory.
				return System.IO.Path.Combine(ProductRootDirectory,@"admin");
			}
		}

		public static string ProductPrivateTempDirectory
		{
			get 
			{
				return System.IO.Path.Combine(ProductRootDirectory,@"PrivateTemp");
			}
		}

		public static string ProductDumpTempDirectory
		{
			get
			{ 
				try
				{
					// No ?. here, so a missing config key throws and is wrapped. A missing value
					// returns null.
					return (string)OpenConfigKey(false).GetValue("DumpTempDir"); 
				}
				catch(Exception e)
				{
					throw new Exception("Unable get product dump temp directory: "+e.Message,e);
				}
			}
		}

		public static string ProductRootDirectory
		{
			get
			{ 
				try
				{
					return (string)OpenConfigKey(false).GetValue("PRODUCT_ROOT_D"); 
				}
				catch(Exception e)
				{
					throw new Exception("Unable get product directory: "+e.Message,e);
				}
			}
		}

		public static string UpdateURI
		{
			get
			{ 
				try
				{
					return (string)OpenConfigKey(false).GetValue("UPDATER_CONFIG_URL"); 
				}
				catch(Exception e)
				{
					throw new Exception("Unable get product UpdateURI: "+e.Message,e);
				}
			}
			set
			{
				RegistryKey key = OpenConfigKey(true);
				key.SetValue("UPDATER_CONFIG_URL", value);
			}
		}

		public static string VHostsRootDirectory
		{
			get
			{
				try 
				{
					return (string)OpenConfigKey(false).GetValue("HTTPD_VHOSTS_D"); 
				}
				catch(Exception e)
				{
					throw new Exception("Unable get vhosts directory: "+e.Message,e);
				}
			}
		}

		public static string CronDirectoryPath
		{
			get
			{
				// The as cast returns null both when the value is missing and when it is not a
				// string.
				return OpenConfigKey(false)?.GetValue("CRON_DIRECTORY") as string;
			}
		}
			#endregion
	}

	/// <summary>
	/// Callers name the four kinds in several ways; a name of equal value acts as its kind.
	/// </summary>
	public enum LogType
	{
		Info = 0,
		Warning = 1,
		Error = 2,
		Result = 3,

		// Written to the log in debug mode only
		LEVEL_INFO = Info,
		LOG_DEBUG = Info,
		NOTICE = Info,
		INC = Info,
		File = Info,
		// Written to the log only
		WARNING = Warning,
		WARN = Warning,
		FILE = Warning,
		Log = Warning,
		// Written to the console and the log
		ERROR = Error,
		ERR = Error,
		LOG_ERR = Error,
		LEVEL_ERROR = Error,
		error = Error,
		LogAndFile = Error,
		// Written to the console: usage texts and results
		Console = Result,
		INFO = Result,
		VERBOSE = Result,
	}

	/// <summary>
	/// Each SFMode_ name is an alias with the same numeric value, so either name round-trips
	/// through the registry value.
	/// </summary>
	public enum SpamFilterModes
	{
		Disabled = 0,
		Server = 1,
		User = 2,
		Both = 3,

		SFMode_NoFilter = Disabled,
		SFMode_SiteFilter = Server,
		SFMode_UserFilter = User,
		SFMode_BothFilters = Both
	}
}
