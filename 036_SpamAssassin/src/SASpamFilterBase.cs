/*
 * Connects SAConfigFile to the platform spam filter model at site level. LoadConfig copies a
 * parsed file into the inherited settings. The standalone filter's constructor sets its enable
 * flags from the configured filter mode, reads the site configuration file if it exists, and calls
 * LoadConfig. The standalone filter creates its per-mailname collection lazily, deep-copies it on
 * Clone, and signals spamd when its configuration is updated.
 */
using System;
using System.Collections.Specialized;
using PSA.mailmng; 
using PSA;
using psainterfaces;
using psacommon;

namespace SpamAssassin
{
	public abstract class SASpamFilterBase: spamfilter.SpamFilter 
    {
		/// <summary>
		/// Replaces the inherited settings from cfg. Each list is emptied first so that removed
		/// entries disappear. Unwhitelist and unblacklist entries are not copied at this level.
		/// </summary>
		protected void LoadConfig(SAConfigFile cfg)
		{
			// 5.0 is kept when the threshold is missing or not a number. Parsing uses the
			// invariant culture, so "4.5" reads the same under any locale.
			m_Sensitivity = 5.0f;
			if (cfg.required_hits != null)
			{
				try
				{
					m_Sensitivity = float.Parse(cfg.required_hits, System.Globalization.CultureInfo.InvariantCulture);
				}
				catch {}
			}

			m_WhiteList.RemoveAll();
			foreach (string s in cfg.whitelist)
				m_WhiteList.CreateNew(s);

			m_BlackList.RemoveAll();
			foreach (string s in cfg.blacklist)
				m_BlackList.CreateNew(s);

			m_ModifyHeader = null;
			if (cfg.rewrite_subject != null)
				try
				{
					// Zero turns subject tagging off, and any other integer uses subject_tag,
					// which may itself be null. Text that is not an integer is ignored and leaves
					// the value null.
					m_ModifyHeader = (int.Parse(cfg.rewrite_subject) == 0)? null: cfg.subject_tag;
				}
				catch (Exception) {}
			
			m_Languages.RemoveAll();
			foreach(string s in cfg.languages)
				m_Languages.CreateNew(s);

			m_Locales.RemoveAll();
			foreach(string s in cfg.locales)
				m_Locales.CreateNew(s);

			m_TrustedNetworks.RemoveAll();
			foreach(string s in cfg.trustedNetworks)
				m_TrustedNetworks.CreateNew(s);

			m_ReportText = cfg.report;
		}

		protected SASpamFilterBase(psainterfaces.Base.ITransaction transaction)
			:base(transaction)
		{
		}

		protected SASpamFilterBase(SASpamFilterBase orig)
			:base(orig)
		{
		}

		/// <summary>
		/// Each get builds a new collection, so a caller's changes to it do not affect later reads.
		/// </summary>
		public override NameValueCollection SupportedLocales {
			get { 
				NameValueCollection col = new NameValueCollection();
				col["en"]="Western";
				col["ja"]="Japanese";
				col["ko"]="Korean";
				col["ru"]="Cyrillic";
				col["th"]="Thai";
				col["zh"]="Chinese (traditional and simplified)";
				return col;
			}
		} 

		public override NameValueCollection SupportedLanguages {
			get { 
				NameValueCollection col = new NameValueCollection();
				col["af"]="Afrikaans";
				col["am"]="Amharic";
				col["ar"]="Arabic";
				col["be"]="Byelorussian";
				col["bg"]="Bulgarian";
				col["bs"]="Bosnian";
				col["ca"]="Catalan";
				col["cs"]="Czech";
				col["cy"]="Welsh";
				col["da"]="Danish";
				col["de"]="German";
				col["el"]="Greek";
				col["en"]="English";
				col["eo"]="Esperanto";
				col["es"]="Spanish";
				col["et"]="Estonian";
				col["eu"]="Basque";
				col["fa"]="Persian";
				col["fi"]="Finnish";
				col["fr"]="French";
				col["fy"]="Frisian";
				col["ga"]="Irish Gaelic";
				col["gd"]="Scottish Gaelic";
				col["he"]="Hebrew";
				col["hi"]="Hindi";
				col["hr"]="Croatian";
				col["hu"]="Hungarian";
				col["hy"]="Armenian";
				col["id"]="Indonesian";
				col["is"]="Icelandic";
				col["it"]="Italian";
				col["ja"]="Japanese";
				col["ka"]="Georgian";
				col["ko"]="Korean";
				col["la"]="Latin";
				col["lt"]="Lithuanian";
				col["lv"]="Latvian";
				col["mr"]="Marathi";
				col["ms"]="Malay";
				col["ne"]="Nepali";
				col["nl"]="Dutch";
				col["no"]="Norwegian";
				col["pl"]="Polish";
				col["pt"]="Portuguese";
				col["qu"]="Quechua";
				col["rm"]="Rhaeto-Romance";
				col["ro"]="Romanian";
				col["ru"]="Russian";
				col["sa"]="Sanskrit";
				col["sco"]="Scots";
				col["sk"]="Slovak";
				col["sl"]="Slovenian";
				col["sq"]="Albanian";
				col["sr"]="Serbian";
				col["sv"]="Swedish";
				col["sw"]="Swahili";
				col["ta"]="Tamil";
				col["th"]="Thai";
				col["tl"]="Tagalog";
				col["tr"]="Turkish";
				col["uk"]="Ukrainian";
				col["vi"]="Vietnamese";
				col["yi"]="Yiddish";
				col["zh"]="Chinese";
				return col;
			}
		}

    }

    public class SAStandaloneSpamFilter : SASpamFilterBase
    {
		/// <summary>
		/// Created on first access to MailMames, and copied rather than shared by the copy
		/// constructor.
		/// </summary>
		protected SASpamFilterMailnames m_MailMames = null;
		/// <summary>
		/// This default holds until the constructor copies the configured value. The setter accepts
		/// only 1 to 32.
		/// </summary>
		protected int m_MaxSpamThreads = 8; 

		public SAStandaloneSpamFilter(psainterfaces.Base.ITransaction transaction)
			:base(transaction)
		{
			m_Running = true;
			// Splits the single configured mode into two flags. SFMode_UserFilter turns on
			// per-user configs while leaving the site filter off. onChangeObject in the component
			// performs the reverse mapping.
			switch (PSAConfig.SpamFilterMode)
			{
				case SpamFilterModes.SFMode_NoFilter:
					m_Enable = false;
					m_EnableUserConfigs = false;
					break;

				case SpamFilterModes.SFMode_SiteFilter:
					m_Enable = true;
					m_EnableUserConfigs = false;
					break;

				case SpamFilterModes.SFMode_UserFilter:
					m_Enable = false;
					m_EnableUserConfigs = true;
					break;

				case SpamFilterModes.SFMode_BothFilters:
					m_Enable = true;
					m_EnableUserConfigs = true;
					break;
			}

			m_MaxSpamSize = PSAConfig.MaxSpamSize;
			this.m_MaxSpamThreads = PSAConfig.MaxSpamThreads;

			string siteConfigFile = MailProviderProxy.MailProviderProxy.SpamFilterSiteConfigsFile();

			SAConfigFile cfg = new SAConfigFile();
			// Without a site file, LoadConfig still runs with an empty SAConfigFile, which gives
			// the default sensitivity of 5.0 and empty lists.
			if (psaobsolete.LongPath.File.Exists(siteConfigFile))
			{
				cfg.readFile(siteConfigFile);
			};
			LoadConfig(cfg);		
		}

		protected SAStandaloneSpamFilter(SAStandaloneSpamFilter orig)
			:base(orig)
		{
			// Deep-copies the collection so that edits to the clone's mailnames do not reach the
			// original.
			if (orig.m_MailMames != null)
				m_MailMames = (SASpamFilterMailnames)orig.m_MailMames.Clone();
			m_MaxSpamThreads = orig.m_MaxSpamThreads;
		}

		public override psainterfaces.Devices.Mail.SpamFilter.ISpamFilterMailnames MailMames 
		{
			get { 
				if (m_MailMames == null)
					m_MailMames = new SASpamFilterMailnames(m_transaction);
				return m_MailMames; 
			}
		}

		public override object Clone()
		{
			return new SAStandaloneSpamFilter(this);
		}

		public override bool HasFeature(psainterfaces.Devices.Mail.SpamFilter.SpamFilterFeature feature)
		{
			switch (feature)
			{
				case psainterfaces.Devices.Mail.SpamFilter.SpamFilterFeature.MailName:
					// Per-mailname filtering is offered only when the mail provider reports spam
					// filter support. Site filtering is always reported as available.
					return MailProviderProxy.MailProviderProxy.getMailProvider().hasFeature(MailProviderFeature.SpamFilters);
				case psainterfaces.Devices.Mail.SpamFilter.SpamFilterFeature.Site:
					return true;
			}
			return false;
		}

		public override void UpdateConfig()
		{
			// Signals spamd through Spamd.Restart; nothing is written to disk here.
			Spamd.Restart();
		}

		public override int MaxSpamThreads 
		{
			get { 
				return m_MaxSpamThreads; 
			}
			set 
			{ 
				// Values outside 1 to 32 are ignored and the old count stays.
				if (value > 0 && value <= 32)
					m_MaxSpamThreads = value; 
			}
		}
	}
}
