using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace psaobsolete
{
	/// <summary>
	/// The panel's settings: the values under HKLM\SOFTWARE\Zalnotor\PSA Config\Config, read and
	/// written on each call, so that a value set by another program is seen at once.
	/// </summary>
	public partial class psa
	{
		const string ConfigKey = @"SOFTWARE\Zalnotor\PSA Config\Config";
		const string ComponentsKey = @"SOFTWARE\Zalnotor\Installer\Components\";
		static psa m_instance;

		public static psa getInstance()
		{
			if (m_instance == null)
				m_instance = new psa();
			return m_instance;
		}

		static RegistryKey OpenKey(string path)
		{
			return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(path);
		}

		/// <summary>
		/// A setting as text (a DWORD as its number); null when it is not set.
		/// </summary>
		public string this[string name]
		{
			get
			{
				using (RegistryKey key = OpenKey(ConfigKey))
				{
					object value = key == null ? null : key.GetValue(name);
					return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
				}
			}
			set
			{
				using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(ConfigKey))
					key.SetValue(name, value);
			}
		}

		/// <summary>
		/// A numeric setting; one that is not set throws.
		/// </summary>
		public int get_ConfigDWORD(string name)
		{
			string value = this[name];
			if (value == null)
				throw new ArgumentException("The setting " + name + " is not set", "name");
			return Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		public void set_ConfigDWORD(string name, int value)
		{
			using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(ConfigKey))
				key.SetValue(name, value, RegistryValueKind.DWord);
		}

		/// <summary>
		/// The installed version of a panel component (infoType 1, the one kind asked for), from
		/// the installer's key SOFTWARE\Zalnotor\Installer\Components\&lt;name&gt;; null when the
		/// component is not installed.
		/// </summary>
		public static string ComponentInfo(string name, int infoType)
		{
			using (RegistryKey key = OpenKey(ComponentsKey + name))
				return key == null ? null : (string)key.GetValue("Version");
		}

		/// <summary>
		/// Passwords are kept encrypted with this machine's key (data protection, machine scope),
		/// as Base64.
		/// </summary>
		public static string encryptPassword(string password)
		{
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));
		}

		public static string decryptPassword(string encrypted)
		{
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine));
		}

		/// <summary>
		/// Runs a tool with its arguments (a command line, quoted as ExecUtils.escapeCmdArgument
		/// does) in workingDirectory and returns its exit code, output and error output. Started as
		/// CreateProcess starts it, without cmd (| and &gt; are arguments): where there is no
		/// Windows, through /bin/sh -c, the command line translated by ShellCommand.
		/// </summary>
		public static UtilExecutionResult execBinUtil(string path, string args, string workingDirectory)
		{
			ProcessStartInfo start = new ProcessStartInfo(path, args);
			if (Path.DirectorySeparatorChar == '/')
			{
				start = new ProcessStartInfo("/bin/sh", ShellCommand.Arguments(ShellCommand.Script(path, args, false)));
				workingDirectory = workingDirectory == null ? null : workingDirectory.Replace('\\', '/');
			}
			start.WorkingDirectory = workingDirectory;
			start.UseShellExecute = false;
			start.CreateNoWindow = true;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process proc = Process.Start(start))
			{
				var stdErr = proc.StandardError.ReadToEndAsync();
				UtilExecutionResult result = new UtilExecutionResult();
				result.StdOut = proc.StandardOutput.ReadToEnd();
				result.StdErr = stdErr.Result;
				proc.WaitForExit();
				result.ExitCode = proc.ExitCode;
				return result;
			}
		}
	}

	public class UtilExecutionResult
	{
		public int ExitCode;
		public string StdOut;
		public string StdErr;
	}
}
