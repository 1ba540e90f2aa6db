// Stand-in for the mail server's native provider DLLs that MailProviderProxy loads: the mail
// provider (mailmng::imailmngprovider) and its spam-filter provider (ISpamFilterProvider). This
// machine has no such mail server. What the server supports and where its files are come from the
// values of HKLM\SOFTWARE\Stand-ins\Mail Provider (stubs/setup writes them): Features (names of
// the features, comma-separated), Services (the mail server's service names, comma-separated),
// SpamFilterConfigFile (the server-wide spam filter config) and Journal (a file). Each order given
// to the spam-filter provider is appended to the journal as one line: its name and argument.
using System;
using System.IO;
using Microsoft.Win32;

namespace mailmng
{
	public class imailmngprovider
	{
		readonly string[] features;
		readonly string[] services;

		public imailmngprovider()
		{
			features = List(Setting("Features"));
			services = List(Setting("Services"));
		}

		public bool hasFeature(string feature)
		{
			return Array.IndexOf(features, feature) >= 0;
		}

		public string[] serviceNames()
		{
			return services;
		}

		internal static string Setting(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Stand-ins\Mail Provider"))
				return key == null ? null : (string)key.GetValue(name);
		}

		static string[] List(string value)
		{
			return value == null ? new string[0] : Array.ConvertAll(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), s => s.Trim());
		}
	}
}

public class ISpamFilterProvider
{
	readonly string configFile = mailmng.imailmngprovider.Setting("SpamFilterConfigFile");
	readonly string journal = mailmng.imailmngprovider.Setting("Journal");

	public string getServerConfigurationPath()
	{
		return configFile;
	}

	public void EnableSpamFilter(bool enable)
	{
		Write("EnableSpamFilter " + (enable ? "true" : "false"));
	}

	public void setSpamSubject(string subject)
	{
		Write("setSpamSubject " + subject);
	}

	public void updateSpamSettings()
	{
		Write("updateSpamSettings");
	}

	/// <summary>
	/// The filters of one mailbox, or of all of them when mailname is null.
	/// </summary>
	public void updateUserFilters(string mailname)
	{
		Write(mailname == null ? "updateUserFilters" : "updateUserFilters " + mailname);
	}

	void Write(string line)
	{
		if (journal != null)
			File.AppendAllText(journal, line + Environment.NewLine);
	}
}
