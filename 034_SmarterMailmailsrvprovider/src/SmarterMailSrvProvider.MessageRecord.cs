/*
 * Converts one message object from the mail server's API into a MailMessage for migration. The
 * text is saved to a backup path built from the account's user name, folder, UID and raw flag
 * value, and the server's flags are then copied one by one. Flag errors are logged, not thrown, so
 * the message is always returned.
 */
using MailMsgMigrMng;
using System;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Management;
using System.ServiceProcess;

namespace SmarterMailmailsrvprovider {
	public sealed partial class SmarterMailSrvProvider: MailSrvProvider {
		private MailMessage getMailMessage(dynamic msg, string imapFolder, CMailAccount mailAccount, MailBackupWriter dumper) {
			string text = string.Empty;
			msg.GetText(ref text);
			string mI = msg.Uid.ToString();
			var mailMessage = new MailMessage(mI);
			if (imapFolder != null) {
				mailMessage.SetFolderName(imapFolder);
			}

			// The file name is the UID, a dot and the raw flag value; with UID 42 and no flags it
			// is "42.", because the null-conditional gives null and Concat treats null as empty.
			mailMessage.BodyPath = getMessageBodyPath(mailAccount.UserNameWithoutDomain, imapFolder, string.Concat(mI, ".", (string)msg.Flags?.FullValue.ToString()));
			dumper.SaveMailMessageBodyFromString(mailMessage.BodyPath, text);
			try {
				// Only the seven flags tested below are carried over, and any other bits in the
				// source flags are dropped.
				CIMAP4MailMessageFlags cIMAP4MailMessageFlags = 0;
				object flags = msg.Flags;
				if (flags != null) {
					if (isFlagSet(flags, CIMAP4MailMessageFlags.ANSWERED))
						cIMAP4MailMessageFlags |= CIMAP4MailMessageFlags.ANSWERED;
					if (isFlagSet(flags, CIMAP4MailMessageFlags.FLAGGED))
						cIMAP4MailMessageFlags |= CIMAP4MailMessageFlags.FLAGGED;
					if (isFlagSet(flags, CIMAP4MailMessageFlags.DELETED))
						cIMAP4MailMessageFlags |= CIMAP4MailMessageFlags.DELETED;
					if (isFlagSet(flags, CIMAP4MailMessageFlags.SEEN))
						cIMAP4MailMessageFlags |= CIMAP4MailMessageFlags.SEEN;
					if (isFlagSet(flags, CIMAP4MailMessageFlags.DRAFT))
						cIMAP4MailMessageFlags |= CIMAP4MailMessageFlags.DRAFT;
					if (isFlagSet(flags, CIMAP4MailMessageFlags.RECENT))
						cIMAP4MailMessageFlags |= CIMAP4MailMessageFlags.RECENT;
					if (isFlagSet(flags, CIMAP4MailMessageFlags.FORWARDED))
						cIMAP4MailMessageFlags |= CIMAP4MailMessageFlags.FORWARDED;
					mailMessage.MailMessageFlags = cIMAP4MailMessageFlags;
				} else {
					MailLogger.Debug("IMAP flags are absent");
				}
			} catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException e) {
				MailLogger.Warning("SmarterMail API changes detected", e.Message);
			} catch (Exception e) {
				MailLogger.HandleException(e, false, true);
			}

			return mailMessage;
		}
	}
}
