using System;

namespace MailMsgMigrMng
{
	/// <summary>
	/// prov flags
	/// </summary>
	[Flags]
	public enum MailSrvProviderFlags
	{
		/// <summary>
		/// nothing def 
		/// </summary>
		Nothing = 0,
		/// <summary>
		/// backup messages
		/// </summary>
		BackupMessages = 1,
		/// <summary>
		/// restore messages
		/// </summary>
		RestoreMessages = 2,
		/// <summary>
		/// checking the account
		/// </summary>
		CheckAccount =    0x10,

		/// <summary>
		/// default value
		/// </summary>
		OptimalFlags = BackupMessages | RestoreMessages,

		// The names that the providers give their capabilities: each stands for the flags above.
		SourceProvider = BackupMessages | CheckAccount,
		TargetProvider = RestoreMessages | CheckAccount,
		MigSupportsMessagesBackupRestore = BackupMessages | RestoreMessages,
		MigRoot = Nothing,
		MigHandlesFlags = Nothing,
		PROVIDE_IMAP = BackupMessages | RestoreMessages,
		PROVIDE_POP3 = BackupMessages | CheckAccount,
		HasMails = BackupMessages | RestoreMessages | CheckAccount,
		HasContacts = Nothing,
		HasCalendars = Nothing,
		Data = BackupMessages | RestoreMessages | CheckAccount,
		Calendar = Nothing,
		GAL = Nothing,
	}

	/// <summary>
	/// On backup mail content ended
	/// </summary>
	public delegate void OnBackupMailAccountContentEnd(MailMigratorMng Sender, CMailAccount account);

	/// <summary>
	/// On backup mail content started
	/// </summary>
	public delegate void OnBackupMailAccountContentStart(MailMigratorMng Sender, CMailAccount account);

	/// <summary>
	/// On mail content restore
	/// </summary>
	public delegate void OnRestoreMailAccountContent(MailMigratorMng Sender, CMailAccount account);
}
