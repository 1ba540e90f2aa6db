/*
 * Builds a SpamAssassin configuration file from a spam filter's settings as one step of a
 * transaction. The main constructor creates a BackupFileTransactionItem for the target file and
 * then adds this item to the transaction at the given phase and level. The shorter constructors
 * default the phase to Commit and the level to 0. When the phase runs, BeforePhase copies the
 * filter's settings into a fresh SAConfigFile and saves it to the target path. Those settings are
 * the white and black lists, subject rewriting, the threshold, languages, locales, trusted
 * networks and the report text. AfterPhase does nothing.
 */
using psainterfaces.Base;
using psainterfaces.Common;
using psainterfaces.Devices.Mail.SpamFilter;
using welraria;

namespace SpamAssassin
{
	public class UpdateSpamFilterConfig : psainterfaces.Base.ITransactionItem
	{
		protected psainterfaces.Base.ITransaction m_owner;
		protected psainterfaces.Devices.Mail.SpamFilter.ISpamFilter m_newSf;
    	protected string m_fileName;
		
		public UpdateSpamFilterConfig(psainterfaces.Base.ITransaction trans,
								  psainterfaces.Devices.Mail.SpamFilter.ISpamFilter newSf,
								  string fileName,
								  psainterfaces.Base.TransactionPhase phase,
								  int  level)
		{			
			m_owner=trans;
			m_newSf=newSf;
			m_fileName=fileName;
			
			// With a null or empty file name, no backup item is created and this item is never
			// added to the transaction, so it is registered for no phase.
			if(m_fileName!=null && m_fileName!="")
			{
				// The backup item is created before this item is added to the transaction, and it
				// is not kept in a field.
				new welraria.BackupFileTransactionItem(trans, m_fileName);
				trans.Add (this, phase, level);			
			}				
		}

		public UpdateSpamFilterConfig(psainterfaces.Base.ITransaction trans,
									  psainterfaces.Devices.Mail.SpamFilter.ISpamFilter newSf,
									  string fileName,
									  psainterfaces.Base.TransactionPhase phase)
					: this(trans, newSf, fileName, phase,  0)		
		{
		}
		
		public UpdateSpamFilterConfig(psainterfaces.Base.ITransaction trans,
									  psainterfaces.Devices.Mail.SpamFilter.ISpamFilter newSf,
									  string fileName,
									  int level)
					: this(trans, newSf, fileName, TransactionPhase.Commit,  level)
		{						
		}

		public UpdateSpamFilterConfig(psainterfaces.Base.ITransaction trans,
									  psainterfaces.Devices.Mail.SpamFilter.ISpamFilter newSf,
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
			// A fresh SAConfigFile is built on each call and filled only from m_newSf.
			SAConfigFile config=new SAConfigFile();
								
			foreach(string value in m_newSf.WhiteList)
				config.whitelist.Add(value);
				
			foreach(string value in m_newSf.BlackList)
				config.blacklist.Add(value);													

			// When ModifyHeader is null, rewrite_subject and subject_tag keep whatever
			// SAConfigFile gives them by default.
			if(m_newSf.ModifyHeader!=null)
			{
				config.rewrite_subject="1";
				config.subject_tag=m_newSf.ModifyHeader;
			}
				
			// Sensitivity is written into required_hits with a dot, whatever the machine's culture.
			config.required_hits=m_newSf.Sensitivity.ToString(System.Globalization.CultureInfo.InvariantCulture);
				
			foreach(string value in m_newSf.Languages)
				config.languages.Add(value);
										
			foreach(string value in m_newSf.Locales)
				config.locales.Add(value);
						
			foreach(string value in m_newSf.TrustedNetworks)
				config.trustedNetworks.Add(value);

			config.report=m_newSf.ReportText;

			// This repeats the constructor's check; without a file name, the config built above is
			// discarded unsaved.
			if(m_fileName!=null && m_fileName!="")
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
