/*
 * Opens help files, reads the highest installed product version through the Windows Installer COM
 * API, checks it against required major.minor pairs, and finds where SQL Server keeps its data and
 * log files. Version lookups combine several upgrade codes and keep the highest result. The SQL
 * lookup picks a query strategy from the server's major version. Each version check queries the
 * installer again, with no caching.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;

using WindowsInstaller;
using System.Text;
using System.IO;

namespace psacommon
{
	/// <summary>
	/// Summary description for PSAUtils.
	/// </summary>
	public partial class PSAUtils
	{
		#region ZalnotorInfo
		/// <summary>
		/// A null file name does nothing. Otherwise the file, joined to helpPath when one is given,
		/// is started as a process, and the call does not wait for it.
		/// </summary>
		public static void showHelp(string helpFileName, string helpPath)
		{
			if ( helpFileName != null)
			{
				Process p = new Process();
				p.StartInfo.FileName = (helpPath != null)?Path.Combine(helpPath, helpFileName):helpFileName;
				p.Start();
			}
		}
		#endregion

		#region Version Helper
		/// <summary>
		/// Returns the highest version among all products related to the upgrade code, or null if
		/// none report a version. A product whose lookup fails is logged as a warning and skipped.
		/// The COM object is released in finally even when enumeration throws.
		/// </summary>
		private static Version getVersionByUpgradeCode(string upgradeCode)
		{
			Version ver = null;
			Installer oInstaller  = (Installer)new WindowsInstaller();
			try
			{
				StringList prodCodeList = oInstaller.get_RelatedProducts(upgradeCode);
				foreach( string prodCode in prodCodeList )
				{
					try
					{
						string prodVer = (string)oInstaller.get_ProductInfo( prodCode, "Version");
						if( prodVer.Length > 0)
						{
							int nVers = Int32.Parse(prodVer);
							// Installer versions are packed integers. For example, "167837696" is
							// 0x0A010000 and becomes 10.1.0.
							Version pver = new Version(nVers>>24, (nVers>>16)&0xFF, nVers&0xFF);
							if ( ver == null || ver<pver )
								ver = pver;
						}
					}
					catch ( Exception ex )
					{
						Log.WriteEntry("Zalnotor Utils","getVersion ProductInfo("+prodCode+"):"+ex, EventLogEntryType.Warning);
					}
				}
			}
			finally
			{
				if (Marshal.IsComObject(oInstaller))
					Marshal.ReleaseComObject(oInstaller);
			}

			return ver;
		}

		/// <summary>
		/// Takes the highest version across four upgrade codes. A null candidate never replaces a
		/// found version, because a version compares greater than null. If every code yields
		/// nothing, it throws instead of returning null.
		/// </summary>
		public static Version getPSAVersion()
		{
			Version prodVer=getVersionByUpgradeCode("{420FF3A6-FF3D-4B04-A9F2-896B2692EFB7}");

			// Versions for compatibility with previous releases
			Version smbZalnotorClientVer=getVersionByUpgradeCode("{8B7DC4BD-FE7F-4476-99FB-1BE372DAAE50}");
			Version clientVer=getVersionByUpgradeCode("{C7BC8B2E-EFB8-43c8-8BD4-91F754A2BF01}");
			Version serverVer=getVersionByUpgradeCode("{BB97C2E6-CFBF-42a5-B983-DADE7674926E}");
			
			if ( prodVer == null || prodVer<smbZalnotorClientVer ) 
				prodVer = smbZalnotorClientVer;			
			
			if ( prodVer == null || prodVer<clientVer ) 
				prodVer = clientVer;

			if ( prodVer == null || prodVer<serverVer ) 
				prodVer = serverVer;

			if ( prodVer == null )
				throw new InvalidProgramException("This utility require Zalnotor to be installed");

			return prodVer;
		}

		/// <summary>
		/// Only major and minor are compared. Needing 10.1 passes on an installed 10.1.5 and fails
		/// on 10.2.0, and the message shows "10.1.x".
		/// </summary>
		public static void checkPSAVersion(Version neededVer)
		{
			Version prodVers = getPSAVersion();
			if(prodVers.Major != neededVer.Major || prodVers.Minor != neededVer.Minor )
				throw new InvalidProgramException(string.Format("This utility require Zalnotor {0}.x to be installed",neededVer.ToString(2)));
		}

		/// <summary>
		/// True when any product under this one upgrade code has a readable version. It queries the
		/// installer on every read.
		/// </summary>
		public static bool IsSmb
		{
			get
			{
				Version clientVer = getVersionByUpgradeCode("{C7BC8B2E-EFB8-43c8-8BD4-91F754A2BF01}");
				return ( clientVer != null );
			}
		}

		/// <summary>
		/// Returns true if any listed version matches the installed major.minor, and false for an
		/// empty array.
		/// </summary>
		public static bool CheckVersions(Version[] neededVersions)
		{
			Version prodVers = getPSAVersion();
			if (prodVers == null)
			{
				return false;
			}
			foreach(Version neededVer in neededVersions)
			{
				if( neededVer.Major == prodVers.Major && neededVer.Minor == prodVers.Minor)
					return true;
			}
			return false;
		}

		/// <summary>
		/// CheckPanelVersions and CheckSmbVersions split installs by IsSmb, so on a given machine
		/// at most one of them can return true.
		/// </summary>
		public static bool CheckPanelVersions(Version[] neededVersions)
		{
			if ( IsSmb )
				return false;

			return CheckVersions(neededVersions);
		}

		public static bool CheckSmbVersions(Version[] neededVersions)
		{
			if ( !IsSmb )
				return false;

			return CheckVersions(neededVersions);
		}
		#endregion

		#region SQL Helper

		/// <summary>
		/// Expects an open connection. Both paths start as the directory of master's file, then are
		/// overridden by sysaltfiles rows named master and masterlog. It throws
		/// ApplicationException if master has no sysdatabases row.
		/// </summary>
		private static void GetSQLDataLocationsForMSSQL2000(SqlConnection con, ref string path, ref string logPath)
		{
			SqlCommand cmd = con.CreateCommand();
			cmd.CommandText = "select dbid, filename from master.dbo.sysdatabases where name = 'master'";
			short dbId = 0;
			string masterLoc = "";
			using (SqlDataReader reader = cmd.ExecuteReader())
			{
				if( !reader.Read() )
					throw new ApplicationException( "Unable read info about database 'master' from table 'master.dbo.sysdatabases'" );
				dbId = (short) reader[ "dbid" ] ;
				masterLoc = (string) reader[ "filename" ];
				reader.Close();
			}
	
			SqlCommand myCmd = con.CreateCommand();
			myCmd.CommandText = "select name, filename from master.dbo.sysaltfiles where dbid = @dbId";
			myCmd.Parameters.Add("dbId",SqlDbType.SmallInt).Value = dbId;
			string dataPath = Path.GetDirectoryName(masterLoc);
			string dataLogPath = Path.GetDirectoryName(masterLoc);

			using (SqlDataReader reader = myCmd.ExecuteReader())
			{
				while ( reader.Read() )
				{
					if( (string)reader["name"] == "master" )
					{
						dataPath = Path.GetDirectoryName((string)reader["filename"]);
					}
					if ( (string)reader["name"] == "masterlog" )
					{
						dataLogPath = Path.GetDirectoryName((string)reader["filename"]);
					}
				}
				reader.Close();
			}
			path = dataPath;
			logPath = dataLogPath;
		}

		/// <summary>
		/// Expects an open connection. The ProductVersion text, such as "11.0.2100.60", parses to
		/// major 11. From 11 upward the instance default paths are tried first. If either is null
		/// or empty, the sys.master_files lookup for 9 and up is used instead, with type 0 as data
		/// and type 1 as log. Major 8 and below use the old system tables.
		/// </summary>
		public static void GetSQLDataLocations(SqlConnection con, ref string path, ref string logPath)
		{
			// Determine MS SQL version
			SqlCommand cmdServerVersion = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", con);
			Version dbVer = new Version((string)cmdServerVersion.ExecuteScalar());

			// First ask the server for its default paths on MS SQL Server 2012 and newer
			if(dbVer.Major >= 11)
			{
				SqlCommand cmdDataLocations = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultDataPath'), SERVERPROPERTY('InstanceDefaultLogPath')", con);
				using (SqlDataReader reader = cmdDataLocations.ExecuteReader())
				{
					if (reader.Read() && 
						!reader.IsDBNull(0) && !reader.IsDBNull(1) &&
						!string.IsNullOrEmpty(reader.GetString(0)) && 
						!string.IsNullOrEmpty(reader.GetString(1)))
					{
						path = reader.GetString(0);
						logPath = reader.GetString(1);
						return;
					}
				}
			}

			// for MS SQL 2005 and newer find location in SQL Server instance
			if ( dbVer.Major >= 9 )
			{
				SqlCommand cmdDataPath = new SqlCommand("SELECT mf.physical_name FROM sys.master_files AS mf INNER JOIN sys.databases as sd ON sd.database_id = mf.database_id WHERE sd.name = 'master' AND mf.type='0'", con);
				path = Path.GetDirectoryName((string)cmdDataPath.ExecuteScalar());

				SqlCommand cmdDataLogPath = new SqlCommand("SELECT mf.physical_name FROM sys.master_files AS mf INNER JOIN sys.databases as sd ON sd.database_id = mf.database_id WHERE sd.name = 'master' AND mf.type='1'", con);
				logPath = Path.GetDirectoryName((string)cmdDataLogPath.ExecuteScalar());
				if (string.IsNullOrEmpty(logPath))
				{
					// sometimes masterlog appear on master_files where physical name is empty
					// in this case use path for data
					logPath = path;
				}
				return;
			}

			// Getting path from system catalog for MS SQL 2000
			if( dbVer.Major <= 8 )
			{
				GetSQLDataLocationsForMSSQL2000(con,ref path,ref logPath);
				return ;
			}
		}
		#endregion
	}
}
