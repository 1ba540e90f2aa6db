using System;

using ForeignMigratorCoreCommon;
using ForeignMigratorCoreCommon.ContentProcessing02;
using ForeignMigratorCoreCommon.Persistence02;

using MailServerProvidersMng;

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
