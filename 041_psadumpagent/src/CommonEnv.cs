/*
 * Provides the abstract base environment for dump work. Messages of five severities are routed
 * into the subclass's addLog. Errors, warnings and infos are also registered with Logger as an
 * InformationalException tagged with a fresh Guid. Panel directories are resolved from
 * configuration values, and external utilities and PHP scripts are run through ExecUtils, with a
 * nonzero exit code raising an exception. For a backup, execBackupUtil builds helper flags,
 * execApiCli turns them into a php.exe command line via prepeareApiCliArgs and execExtUtil, and
 * the output is parsed as XML. The static constructor runs AssemblyLoader.Init before the type is
 * first used.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Collections;
using System.Xml;

using ixvarel;
using ixvarel.Logger;
using psadumpschema;

using System.Security.Principal;
using System.Runtime.InteropServices;
using PsaFactory;
using System.Xml.Xsl;

namespace psadumpagent
{
	/// <summary>
	/// Summary description for CommonEnv.
	/// </summary>
	public abstract class CommonEnv : IDisposable
	{

		public static readonly List<string> SupportedAspNetComponents = new List<string>() { "asp_dot_net2", "asp_dot_net4" };
		
		/// <summary>
		/// Lower numbers are more severe, from ERROR at 0 to TRACE at 4.
		/// </summary>
		protected enum LogType
		{
			ERROR = 0,
			WARNING = 1,
			INFO = 2,
			DEBUG = 3,
			TRACE = 4
		}

		/// <summary>
		/// Runs once, before the first use of this type or of any subclass instance.
		/// </summary>
		static CommonEnv()
		{
			AssemblyLoader.Init();
		}

		public void addError(string message)
		{
			addError(message, (string)null);
		}

		/// <summary>
		/// The same Guid prefixes the logged message and tags the registered exception, so the two
		/// can be matched. Non-empty details are appended in brackets, so "Copy failed" with
		/// details "disk full" is registered as "Copy failed [disk full]".
		/// </summary>
		public void addError(string message, string details)
		{
			Guid uuid = Guid.NewGuid();
			addLog(LogType.ERROR, uuid + " " + message, details );
			if (string.IsNullOrEmpty(details))
				Logger.RegisterError(new InformationalException(uuid, message));
			else
				Logger.RegisterError(new InformationalException(uuid, string.Format("{0} [{1}]", message, details)));
		}

		/// <summary>
		/// Unlike the string overload, the logged message has no Guid prefix, and the details are
		/// ex.ToString(). An InformationalException passed in is registered as is and gets the new
		/// Guid only if its Uuid is still empty. Any other exception is wrapped together with the
		/// message and the Guid.
		/// </summary>
		public void addError(string message, Exception ex)
		{
			Guid uuid = Guid.NewGuid();
			addLog(LogType.ERROR, message, ex == null ? null : ex.ToString());
			if (ex == null)
				Logger.RegisterError(new InformationalException(uuid, message));
			else
			{
				InformationalException iex = ex as InformationalException;
				if (iex != null)
				{
					if (iex.Uuid == Guid.Empty)
						iex.Uuid = uuid;
					Logger.RegisterError(iex);
				}
				else
					Logger.RegisterError(new InformationalException(uuid, message, ex));
			}
		}

		/// <summary>
		/// Only writes a warning line to the log and registers nothing with Logger; a null
		/// exception is dropped.
		/// </summary>
		public void ignoreException(Exception ex)
		{
			if (ex != null)
				addLog(LogType.WARNING, "Exception ignored", ex.ToString());
		}

		public void addWarning(string message)
		{
			addWarning(message, null);
		}

		/// <summary>
		/// Follows the same Guid and bracketed-details pattern as addError, but registers the entry
		/// as a warning.
		/// </summary>
		public void addWarning(string message, string details)
		{
			Guid uuid = Guid.NewGuid();
			addLog(LogType.WARNING, uuid + " " + message, details);
			if (string.IsNullOrEmpty(details))
				Logger.RegisterWarning(new InformationalException(uuid, message));
			else
				Logger.RegisterWarning(new InformationalException(uuid, string.Format("{0} [{1}]", message, details)));
		}

		/// <summary>
		/// Private, so details come only from this class; the public overload passes null.
		/// </summary>
		private void addInfo(string message, string details)
		{
			Guid uuid = Guid.NewGuid();
			addLog(LogType.INFO, uuid + " " + message, details);
			if (string.IsNullOrEmpty(details))
				Logger.RegisterInfo(new InformationalException(uuid, message));
			else
				Logger.RegisterInfo(new InformationalException(uuid, string.Format("{0} [{1}]", message, details)));
		}

		public void addInfo(string message)
		{
			addInfo(message, null);
		}

		/// <summary>
		/// Debug and trace messages go only to addLog, with no Guid and no registration with
		/// Logger.
		/// </summary>
		public void addDebug(string message, string details)
		{
			addLog(LogType.DEBUG, message, details);
		}

		public void addDebug(string message)
		{
			addDebug(message, null);
		}

		public void addTrace(string message, string details)
		{
			addLog(LogType.TRACE, message, details);
		}

		public void addTrace(string message)
		{
			addTrace(message, null);
		}

		/// <summary>
		/// Serializes onError(Exception), so the fatal check and the error registration of
		/// concurrent callers do not interleave.
		/// </summary>
		private readonly object m_onErrorLockObject = new object();

		private PSASQLDatabase m_db;

		/// <summary>
		/// Created on first access and reused afterwards by this environment instance.
		/// </summary>
		public PSASQLDatabase db
		{
			get
			{
				if (m_db == null)
				{
					m_db = new PSASQLDatabase(this);
				}
				return m_db;
			}
		}

		/// <summary>
		/// Implemented by subclasses, and every logging method above ends here.
		/// </summary>
		protected abstract void addLog(LogType logType, String message, String details);

		internal abstract psadumpagent.CommonParameters CommonParameters
		{
			get;
		}

		/// <summary>
		/// Fatal exception types are rethrown by checkError before anything is registered. All
		/// others are logged with their message and full ToString details.
		/// </summary>
		public void onError(Exception ex)
		{
			lock (m_onErrorLockObject)
			{
				checkError(ex);
				addError(ex.Message, ex);
			}
		}

		// Адаптер для сигнатуры: сперва сообщение, потом исключение
		public void onError(string message, Exception ex)
		{
			// Checks the raw exception here, because the other overload only checks the wrapper
			// built next.
			checkError(ex);
			onError(new InformationalException(message, ex));
		}

		private void checkError(Exception ex)
		{
			// Если исключение - фатальное, такое как, например, TypeLoadException,
			// то бросаем исходное исключение с исходным стеком, чтобы оно не могло
			// по случайности быть перезвачено где-нибудь в catch(Exception e)
			// и это не блокировало отладку.
			if (ex is BUFatalException || ex is TypeLoadException || ex is MemberAccessException || ex is TypeInitializationException)
			{
				// Logged at debug level with the full text and stack, because the rethrow skips
				// addError and nothing reaches Logger.
				addDebug("Non-catchable exception with original stack", ex.ToString());
				throw ex;
			}
		}

		public virtual void Dispose()
		{ }

		public string[] execUtil(string utilName, string Arguments)
		{
			return execUtil(utilName, Arguments, null, null, false);
		}

		/// <summary>
		/// Runs the panel's php.exe with the command line exactly as given, with no escaping here.
		/// A nonzero exit raises UtilExecutionException with the captured output; otherwise the
		/// whole output is returned as one string.
		/// </summary>
		public string execPhpUtil(string fullUtilityCommandLine)
		{
			if (string.IsNullOrEmpty(fullUtilityCommandLine))
				throw new ArgumentException("fullUtilityCommandLine is null or empty string");

			ExecUtils.ExecResult er = execExtUtil(PanelEngineBin, fullUtilityCommandLine);
			if (er.ExitCode != 0)
				throw new UtilExecutionException("Error in execute ''" + fullUtilityCommandLine + "':" + Environment.NewLine + er.OutputString);

			return er.OutputString;
		}

		/// <param name="utilName">Имя утилиты (корректное защищать не нужно)</param>
		/// <param name="arguments">Аргументы таковы, что ключ - имя параметра, значение - значение параметра, для параметров без
		/// значений - null (корректность (эксранирование символов) не нужно, параметры подготавливаются внутри метода)</param>
		public ExecUtils.ExecResult execApiCli(string utilName, IDictionary<string, string> arguments)
		{
			return execApiCli(utilName, arguments, null);
		}

		/// <param name="inputString">Ввод для API CLI, который нужно передать через StandartInput</param>
		private ExecUtils.ExecResult execApiCli(string utilName, IDictionary<string, string> arguments, string inputString)
		{
			// Passes an empty Hashtable of environment entries and true for utf8Utility. A nonzero
			// exit raises ApiCliExecutionException carrying the ExecResult, so callers can still
			// read the output.
			string entryPoint;
			StringBuilder args;
			prepeareApiCliArgs(utilName, arguments, out entryPoint, out args);

			ExecUtils.ExecResult er = execExtUtil(PanelEngineBin, string.Format("{0} {1}", ExecUtils.escapeCmdArgument(entryPoint), args),
				inputString, new Hashtable(), true);
			if (er.ExitCode != 0)
				throw new ApiCliExecutionException(
					string.Format("Error in execute '{0}' '{1}':{2}{3}", utilName, args, Environment.NewLine, er.OutputString), er);

			return er;
		}

		private static void prepeareApiCliArgs(string utilName, IDictionary<string, string> arguments, out string entryPoint,
			out StringBuilder args)
		{
			// For example, backup_restore_helper resolves to
			// RootDir\admin\plib\cu\backup_restore_helper.php.
			entryPoint = Path.Combine(PanelApiCliDir, utilName + ".php");

			args = new StringBuilder();
			// Each key is appended after a space and passed through escapeCmdArgument, followed by
			// its escaped value unless that value is null. A null value gives a bare flag, and the
			// order follows the dictionary's enumeration.
			foreach (string key in arguments.Keys)
			{
				args.AppendFormat(" {0}", ExecUtils.escapeCmdArgument(key));
				if (arguments[key] != null)
					args.AppendFormat(" {0}", ExecUtils.escapeCmdArgument(arguments[key]));
			}
		}

		/// <summary>
		/// The name is prefixed to the arguments, so x.php with --list gives "x.php --list", and
		/// empty Arguments give just the name.
		/// </summary>
		public string execPhpUtil(string utilName, string Arguments)
		{
			if (string.IsNullOrEmpty(utilName))
				throw new ArgumentException("utilName is null or empty string");

			Arguments = string.IsNullOrEmpty(Arguments) ? utilName : utilName + " " + Arguments;
			return execPhpUtil(Arguments);
		}

		/// <summary>
		/// Splits on both CR and LF, so output "a\r\nb" yields three entries: "a", an empty string
		/// and "b".
		/// </summary>
		protected string[] execUtil(string utilName, string Arguments, string inputString, Hashtable envs, bool utf8Utility)
		{
			utilName = getExecUtilFullPath(utilName);
			ExecUtils.ExecResult er = execExtUtil(utilName, Arguments, inputString, envs, utf8Utility);
			if (er.ExitCode != 0)
				throw new UtilExecutionException("Error in execute ''" + utilName + "' " + Arguments + "':" + Environment.NewLine + er.OutputString);

			return er.OutputString.Split(new char[] { '\n', '\r' });
		}

		/// summary
		/// Возвращает полное имя утилиты с учетом того, лежит ли она в bin или admin/bin
		/// summary
		/// param name="utilName"/param
		/// returns/returns
		private string getExecUtilFullPath(string utilName)
		{
			// Rooted paths pass through unchanged, while websrvmng becomes
			// RootDir\admin\bin\websrvmng.
			if (!Path.IsPathRooted(utilName))
				return Path.Combine(PanelAdminBinDir, utilName);
			else return utilName;
		}

		/// <summary>
		/// Uses the same path resolution as execUtil, so it checks the file that execUtil would
		/// run.
		/// </summary>
		public bool isExecUtilExists(string utilName)
		{
			utilName = getExecUtilFullPath(utilName);
			return File.Exists(utilName);
		}

		public ExecUtils.ExecResult execExtUtil(string utilName, string Arguments)
		{
			return execExtUtil(utilName, Arguments, null, null, false);
		}

		/// <summary>
		/// Each run is logged at debug level with its path and arguments before it starts.
		/// </summary>
		protected ExecUtils.ExecResult execExtUtil(string utilName, string Arguments, string inputString, Hashtable envs, bool utf8Utility)
		{
			addDebug("Exec '" + utilName + "' '" + Arguments + "'");
			return ExecUtils.execExtUtil(utilName, Arguments, inputString, envs, utf8Utility);
		}

		/// <summary>
		/// Each lowercase or alias member equals one of the first six values, so switches and
		/// ObjectTypeName treat it as that type.
		/// </summary>
		public enum BackupObjectType
		{
			Server,
			ServerInfo,
			Reseller,
			Customer,
			Subscription,
			Site,
			// The names the dump agent gives the same objects.
			server = Server,
			reseller = Reseller,
			client = Customer,
			CLIENT = Customer,
			domain = Subscription,
			site = Site,
			SITE = Site,
			Subdomain = Site
		}

		/// <summary>
		/// The object type as the panel's helper names it (-object-type, the keys of the extensions'
		/// hooks); ToString() of a value with two names may give either.
		/// </summary>
		public static string ObjectTypeName(BackupObjectType objectType)
		{
			// Indexes by the integer value, so domain (equal to Subscription, 4) gives "domain"
			// and Subdomain (equal to Site, 5) gives "site". A cast value outside 0 to 5 throws
			// IndexOutOfRangeException.
			return new[] { "server", "serverinfo", "reseller", "client", "domain", "site" }[(int)objectType];
		}

		/// <summary>
		/// Builds one helper flag for the object type. Server and ServerInfo take no value, and the
		/// others carry objectId. A numeric value matching no case adds no flag.
		/// </summary>
		public XmlDocument execBackupUtil(BackupObjectType objectType, string objectId)
		{
			Dictionary<string, string> arguments = new Dictionary<string, string>();

			switch (objectType)
			{
				case BackupObjectType.Server:
         			arguments.Add("--backup-server", null);
					break;
				case BackupObjectType.ServerInfo:
                    arguments.Add("--backup-server-info", null);
					break;
				case BackupObjectType.Reseller:
					arguments.Add("--backup-reseller", objectId);
					break;
				case BackupObjectType.Customer:
					arguments.Add("--backup-customer", objectId);
					break;
				case BackupObjectType.Subscription:
					arguments.Add("--backup-subscription", objectId);
					break;
				case BackupObjectType.Site:
					arguments.Add("--backup-site", objectId);
					break;
			}

			ExecUtils.ExecResult execResult = execApiCli("backup_restore_helper", arguments);

			XmlDocument result = new XmlDocument();

			try
			{
				// The helper's whole output must be a single XML document; otherwise the raw
				// result is attached to the thrown exception.
				result.LoadXml(execResult.OutputString);
			}
			catch (XmlException)
			{
				throw new ApiCliExecutionException("backup_restore_helper utility returned incorrect result", execResult);
			}

			return result;
		}

		public string VHostDir
		{
			get
			{
				// For example, C:\vhosts becomes C:\vhosts\, while C:\vhosts\ is left unchanged.
				string result = getConfigParam("HTTPD_VHOSTS_D");
				// Guarantees a trailing separator so callers can append a directory name directly.
				if (!result.EndsWith(Path.DirectorySeparatorChar.ToString()))
					result += Path.DirectorySeparatorChar;

				return result;
			}
		}

		/// <summary>
		/// These three helpers go straight to the shared Psafactory.psa object, with no caching or
		/// error handling.
		/// </summary>
		public static string getConfigParam(string name)
		{
			return Psafactory.psa.getConfig(name);
		}

		public static int getConfigDWORDParam(string name)
		{
			return Psafactory.psa.get_ConfigDWORD(name);
		}

		public static void setConfigDWORDParam(string name, int value)
		{
			Psafactory.psa.set_ConfigDWORD(name, value);
		}
				
		/// <summary>
		/// Subclasses may override this advice text, which getErrorDocuments appends to its
		/// warning.
		/// </summary>
		protected virtual string getReconfigureWebSiteMessage(string webSiteName)
		{
			return "The site may be absent in IIS. Try to repair the site by command 'websrvmng --reconfigure-vhost --vhost-name="
				+ webSiteName + "' and repeat the operation.";
		}

		/// <summary>
		/// Returns the lowercase hex MD5 of str's ASCII bytes, which is always 32 characters.
		/// Encoding.ASCII turns non-ASCII characters into '?' before hashing, and a null str
		/// throws.
		/// </summary>
		public static string getStringHash(string str)
		{
			var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
			var sb = new StringBuilder();
			foreach (byte b in md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(str)))
				sb.Append(b.ToString("x2"));
			return sb.ToString();
		}

		/// <summary>
		/// Names are generated under Config.DumpTempDir by FileUtils.
		/// </summary>
		public static string GetTempFileName(string prefix)
		{
			return FileUtils.generateTempFileName(Config.DumpTempDir, prefix);
		}

		public static string GetTempDirName(string prefix)
		{
			return FileUtils.generateTempDirName(Config.DumpTempDir, prefix);
		}

		public static string RootDir
		{
			get
			{
				return getConfigParam("PRODUCT_ROOT_D");
			}
		}

		public static string DumpDir
		{
			get
			{
				return getConfigParam("DUMP_D");
			}
		}

		private static string PanelApiCliDir
		{
			get
			{
				return Path.Combine(RootDir, "admin", "plib", "cu");
			}
		}

		public static string PanelAdminBinDir
		{
			get
			{
				return Path.Combine(RootDir, "admin\\bin");
			}
		}

		public static string PanelAdminBin64Dir
		{
			get
			{
				return Path.Combine(RootDir, "admin\\bin64");
			}
		}

		/// <summary>
		/// Returns the path to the executable file PHP to run system scripts.
		/// </summary>
		protected static string PanelEngineBin
		{
			get
			{
				return Path.Combine(RootDir, "admin\\engine\\php.exe");
			}
		}

		protected static string WebSrvMngPath
		{
			get
			{
                // From panel version 12.0 on a 64-bit OS the admin\bin64 directory is used, so
                // version 11.5 on 64-bit still uses admin\bin.
                var panelAdminBinDir = Config.getPSAVersion() >= new Version("12.0") && Environment.Is64BitOperatingSystem ? PanelAdminBin64Dir : PanelAdminBinDir;
				return Path.Combine(panelAdminBinDir, "websrvmng");
			}
		}

		protected static string AppCmdUtilPath
		{
			get
			{
				// The %windir% reference is returned unexpanded.
				return "%windir%\\System32\\inetsrv\\appcmd.exe";
			}
		}

		public static string PanelAdminConfDir
		{
			get
			{
				return Path.Combine(RootDir, "admin\\conf");
			}
		}

		public static string DataDir
		{
			get
			{
				return getConfigParam("PRODUCT_DATA_D");
			}
		}

		/// <summary>
		/// For example, extName foo gives DataDir\var\modules\foo.
		/// </summary>
		public static string ExtensionDataDir(string extName)
		{
			return Path.Combine(DataDir, Path.Combine("var", Path.Combine("modules", extName)));
		}

		public static string KeyDirectory
		{
			get
			{
				return Path.Combine(RootDir, "admin\\repository\\keys");
			}
		}

		public static int getADOConnectionTimeout()
		{
			// Takes the larger of 60 and the configured value, so 30 gives 60 and 120 gives 120. A
			// failed lookup leaves the configured value at 0, which also gives 60.
			int result = 60;
			int myResult = 0;
			try
			{
				myResult = getConfigDWORDParam("ADOConnectionTimeout");
			}
			catch
			{ }

			return Math.Max(result, myResult);
		}

		public static int getADOCommandTimeout()
		{
			// Uses the same rule with a floor of 36000.
			int result = 36000;
			int myResult = 0;
			try
			{
				myResult = getConfigDWORDParam("ADOCommandTimeout");
			}
			catch
			{ }

			return Math.Max(result, myResult);
		}

		/// <summary>
		/// Points to the .last-dumps file directly under DumpDir.
		/// </summary>
		public static string LastDumpsFile
		{
			get
			{
				return Path.Combine(DumpDir, ".last-dumps");
			}
		}

		/// <summary>
		/// Holds helpers for subclasses that read a site's web server settings through websrvmng.
		/// </summary>
		public class CommonFunction
		{
			/// <summary>
			/// Calls ExecUtils directly rather than execUtil, logging the command itself at debug
			/// level. A nonzero exit raises UtilExecutionException.
			/// </summary>
			protected static Dictionary<string, string> getMimeTypes(CommonEnv env, string domainName)
			{
				string arguments = "--get-mime-types " + ExecUtils.escapeCmdArgument("--vhost-name=" + domainName);
				string utility = WebSrvMngPath;
				env.addDebug("Exec '" + utility + "' '" + arguments + "'");
				ExecUtils.ExecResult er = ExecUtils.execExtUtil(utility, arguments, null, null);
				if (er.ExitCode != 0)
					throw new UtilExecutionException("Error in execute ''websrvmng' " + arguments + "':" + Environment.NewLine + er.OutputString);

				string[] outLines = er.OutputString.Split(new char[] { '\n', '\r' });
				Dictionary<string, string> result = new Dictionary<string, string>();
				for (int i = 0; i < outLines.Length; i++)
				{
					if (outLines[i] != "" && outLines[i].StartsWith("$mime_types['"))
					{
						// Substring(13) strips the $mime_types[' prefix. For
						// $mime_types['.htm']='text/html'; the rest has length 19 and sep 4, so
						// the key is .htm and the value takes 19-4-6=9 characters, text/html.
						// Lines without the separator are skipped, and a repeated key keeps its
						// last value.
						string s = outLines[i].Substring(13), valueName;
						int sep = s.IndexOf("']='");
						if (sep != -1)
						{
							valueName = s.Substring(sep + 4, s.Length - sep - 6);
							s = s.Substring(0, sep);
							result[s] = valueName;
						}
					}
				}
				return result;
			}

			/// <summary>
			/// A failed websrvmng run becomes a warning with the repair advice and yields null.
			/// Otherwise the first output line is returned, which may be empty.
			/// </summary>
			protected static string getErrorDocuments(CommonEnv env, string domainName)
			{
				string[] result = null;
				try
				{
					result = env.execUtil(WebSrvMngPath, "--get-error-docs " + ExecUtils.escapeCmdArgument("--vhost-name=" + domainName));
				}
				catch (Exception e)
				{
					env.addWarning("Unable to get error documents configuration. " + env.getReconfigureWebSiteMessage(domainName),
						e.Message);
				}
				if (result != null && result.Length > 0)
					return result[0];
				else return null;
			}
		}
	}
}
