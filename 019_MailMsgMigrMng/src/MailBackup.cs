/*
 * Reports whether an account may be processed; one fixed domain, compared case-insensitively, is
 * excluded.
 */
namespace MailMsgMigrMng
{
	abstract class MailBackup
	{
		protected MailBackup(){}

		public static bool CanProcessAccount(CMailAccount mailAccount)
		{
			return string.Compare(mailAccount.DomainName, "merakdemo.com", true) != 0;
		}
	}
}
