/*
 * Loads one mailname's filter settings from its user_prefs file under the configured user configs
 * directory. If that directory setting is empty or the file is missing, the inherited defaults
 * stay in place.
 */
using System;
using System.IO;
using psainterfaces.Devices.Mail.SpamFilter;
using psaobsolete;

namespace SpamAssassin
{
	public class SASpamFilterMailname: spamfilter.SpamFilterMailname
    {
		public SASpamFilterMailname(psainterfaces.Base.ITransaction transaction, string name)
			:base(transaction, name)
		{
			if (string.IsNullOrEmpty(psacommon.PSAConfig.SpamFilterUserConfigsPath))
				return; 

			// The path is the user configs path, then the mailname, then user_prefs. The component
			// builds the same path when it queues UpdateSpamFilterMailNameConfig.
			string userConfigsPath = Path.Combine(psacommon.PSAConfig.SpamFilterUserConfigsPath, name);
			string userConfigFile = Path.Combine(userConfigsPath, "user_prefs");
			
			if (LongPath.File.Exists(userConfigFile))
			{
				SAConfigFile cfg = new SAConfigFile();
				cfg.readFile(userConfigFile);

				if (cfg.required_hits != null)
				{
					try
					{
						m_Sensitivity = float.Parse(cfg.required_hits, System.Globalization.CultureInfo.InvariantCulture);
					}
					catch {}
				}
				
				// Unlike the site loader, this does not clear the lists first, and it also loads
				// unwhitelist and unblacklist entries.
				foreach (string s in cfg.whitelist)
					m_WhiteList.CreateNew(s);
				foreach (string s in cfg.blacklist)
					m_BlackList.CreateNew(s);
				foreach (string s in cfg.unwhitelist)
					m_UnWhiteList.CreateNew(s);
				foreach (string s in cfg.unblacklist)
					m_UnBlackList.CreateNew(s);
			
				if (cfg.rewrite_subject != null)
					try
					{
						// Follows the same rule as at site level: zero disables tagging, other
						// integers use subject_tag, and text that is not an integer is ignored.
						m_ModifyHeader = (int.Parse(cfg.rewrite_subject) == 0)? null: cfg.subject_tag;
					}
					catch (Exception) {}
			
				foreach(string s in cfg.languages)
					m_Languages.CreateNew(s);
				foreach(string s in cfg.locales)
					m_Locales.CreateNew(s);
				foreach(string s in cfg.trustedNetworks)
					m_TrustedNetworks.CreateNew(s);

				m_ReportText = cfg.report;
			}
		}

		public SASpamFilterMailname(SASpamFilterMailname orig)
			:base(orig)
		{
		}

		public override object Clone()
		{
			return new SASpamFilterMailname(this);
		}
	}
}
