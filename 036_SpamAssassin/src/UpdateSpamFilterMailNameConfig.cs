/*
 * Writes a per-mailbox SpamAssassin configuration file from a mail name's spam filter settings as
 * one transaction step. The main constructor first makes sure the file's directory exists. If the
 * file is missing, it arranges a copy of the user config template to that path; if the file
 * exists, it creates a backup item. It then adds itself to the transaction, and the other
 * constructors default the phase to Commit and the level to 0. BeforePhase builds an SAConfigFile
 * from the settings, including the un-blacklist and un-whitelist entries, and saves it to the
 * path. AfterPhase does nothing.
 */
using psainterfaces.Base;
using psainterfaces.Common;
using psainterfaces.Devices.Mail.SpamFilter;
using welraria;
using psacommon;
using psaobsolete.LongPath;

namespace SpamAssassin
{
	public class UpdateSpamFilterMailNameConfig : psainterfaces.Base.ITransactionItem
	{
		protected psainterfaces.Base.ITransaction m_owner;
		protected psainterfaces.Devices.Mail.SpamFilter.ISpamFilterMailname m_newSf;
    	protected string m_fileName;
    	
		public UpdateSpamFilterMailNameConfig(psainterfaces.Base.ITransaction trans,
								  psainterfaces.Devices.Mail.SpamFilter.ISpamFilterMailname newSf,
								  string fileName,
								  psainterfaces.Base.TransactionPhase phase,
								  int  level)
		{			
			m_owner=trans;
			m_newSf=newSf;
			m_fileName=fileName;
			
                        // ensure directory exists
                        string userDir = psaobsolete.LongPath.Path.GetDirectoryName (m_fileName);
                        // The directory is created immediately during construction, not inside a
                        // transaction phase.
                        if (!psaobsolete.LongPath.Directory.Exists (userDir))
                            psaobsolete.LongPath.Directory.CreateDirectory (userDir);

                        // create/backup user config file
                        if (!psaobsolete.LongPath.File.Exists (m_fileName))
                                    new welraria.CopyFileTransactionItem (trans, PSAConfig.SpamFilterUserConfigTemplateFile, m_fileName, false,
									    phase, level);
                        else
                               new welraria.BackupFileTransactionItem (trans, m_fileName);

			// Unlike UpdateSpamFilterConfig, this item is added whatever the file name is. The
			// copy or backup item is created first, and the template copy gets the same phase and
			// level as this item.
			trans.Add (this, phase, level);
		}

		public UpdateSpamFilterMailNameConfig(psainterfaces.Base.ITransaction trans,
									  psainterfaces.Devices.Mail.SpamFilter.ISpamFilterMailname newSf,
									  string fileName,
									  psainterfaces.Base.TransactionPhase phase)
					: this(trans, newSf, fileName, phase,  0)		
		{
		}
		
		public UpdateSpamFilterMailNameConfig(psainterfaces.Base.ITransaction trans,
									  psainterfaces.Devices.Mail.SpamFilter.ISpamFilterMailname newSf,
									  string fileName,
									  int level)
					: this(trans, newSf, fileName, TransactionPhase.Commit,  level)
		{						
		}

		public UpdateSpamFilterMailNameConfig(psainterfaces.Base.ITransaction trans,
									  psainterfaces.Devices.Mail.SpamFilter.ISpamFilterMailname newSf,
									  string fileName)
					: this(trans, newSf, fileName, TransactionPhase.Commit,  0)		
		{						
		}
		
		/// <summary>
		/// Called before specific phase execution on transaction start
		/// </summary>
		/// <param name="transaction">Transaction</param>
		/// <param name="phase">Phase</param>
		public void BeforePhase(psainterfaces.Base.ITransaction transaction, TransactionPhase phase)
		{
			// This follows the same mapping as UpdateSpamFilterConfig.BeforePhase, plus the two
			// un-lists; the fresh SAConfigFile is filled only from m_newSf.
			SAConfigFile config=new SAConfigFile();

			foreach(string value in m_newSf.WhiteList)
				config.whitelist.Add(value);
				
			foreach(string value in m_newSf.BlackList)
				config.blacklist.Add(value);													

			// UnBlackList and UnWhiteList go into their own lists next to the black and white
			// lists; they do not remove entries from those lists.
			foreach(string value in m_newSf.UnBlackList)
                                config.unblacklist.Add(value);													

			foreach(string value in m_newSf.UnWhiteList)
                                config.unwhitelist.Add(value);													

			if(m_newSf.ModifyHeader!=null)
			{
				config.rewrite_subject="1";
				config.subject_tag=m_newSf.ModifyHeader;
			}
				
			// The invariant culture keeps the decimal point, so a sensitivity of 5.5 is written as
			// 5.5 even where the machine's culture uses a comma.
			config.required_hits=m_newSf.Sensitivity.ToString(System.Globalization.CultureInfo.InvariantCulture);
				
			foreach(string value in m_newSf.Languages)
				config.languages.Add(value);
										
			foreach(string value in m_newSf.Locales)
				config.locales.Add(value);
			
			foreach(string value in m_newSf.TrustedNetworks)
				config.trustedNetworks.Add(value);

			config.report=m_newSf.ReportText;

			// There is no file-name check here, because the constructor has already used
			// m_fileName for the directory and for the copy or backup.
			config.saveFile(m_fileName);
		}
		
		/// <summary>
		/// Called after specific phase execution on transaction start
		/// </summary>
		/// <param name="transaction">Transaction</param>
		/// <param name="phase">Phase</param>
		public void AfterPhase(psainterfaces.Base.ITransaction transaction, TransactionPhase phase)
		{
		}
	}
}
