/*
 * Restores one backed-up message into a SmarterMail account through a dynamically typed mailbox
 * manager. If the message has a UID, each mailbox is searched for a message with that UID and an
 * identical body, and a match is logged as a duplicate and skipped. Otherwise the target folder is
 * found or created, the message is appended with its flags and date, the folder state and manager
 * are saved, and m_doRestart is set.
 */
using System;
using MailMsgMigrMng;


namespace SmarterMailmailsrvprovider
{
    public sealed partial class SmarterMailSrvProvider : MailSrvProvider
    {

        protected override void DoRestoreMessage(CMailAccount mailAccount, MailMessage mailMessage, MailBackupReader mailBackupReader)
        {
            dynamic mailBoxMng = createMailBoxMng(mailAccount);

            // Messages without a UID skip the duplicate check and are always appended.
            if (mailMessage.HasUID)
            {
                try
                {
                    dynamic mailBoxNames = mailBoxMng.MailboxNames;
                    if (null != mailBoxNames)
                    {
                        for (int cnt = (int)mailBoxNames.Count, i = 0; i < cnt; ++i)
                        {
                            var mailBoxName = mailBoxNames[i];
                            if (null != mailBoxName)
                            {
                                dynamic mailBox = mailBoxMng.GetMailbox(mailBoxName.ToString());
                                if (null != mailBox)
                                {
                                    uint UidVal = mailMessage.GetUIntFromUID();

                                    // The lookup pairs each mailbox's own UID validity value with
                                    // the backup's UID, so a hit needs the UID to exist in that
                                    // mailbox.
                                    dynamic mail = mailBox.GetMessage((uint)mailBox.UidValidityValue, UidVal);
                                    if (null != mail)
                                    {
                                        string mmBody = mailBackupReader.GetMailMessageBodyAsString(mailMessage);
                                        string mailBody = this.getMailMessageBody(mail);

                                        // Bodies are compared as exact strings, so any difference
                                        // means the message is restored again.
                                        if (mmBody == mailBody)
                                        {
                                            mailMessage.LogDuplicateMessage(mailAccount);
                                            return;
                                        }
                                    }

                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A failed comparison is only logged and the restore goes on, so the message
                    // may be appended as a second copy.
                    MailLogger.Debug("DoRestoreMessage::MailMessage::compare", ex.ToString());
                }
            }

            dynamic folder;
            string folderName = mailMessage.GetFolderName("/");
            // An empty folder path, or a FolderName of "Inbox" in any letter case, targets the
            // Inbox.
            if (string.IsNullOrEmpty(folderName) || mailMessage.FolderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
            {
                folder = mailBoxMng.Inbox;
                if (null == folder)
                {
                    throw new MailSrvProviderAccounException("Can't get Inbox");
                }
            }
            else
            {
                folder = mailBoxMng.GetMailbox(folderName);
                if (null == folder)
                {
                    // If creating the folder also yields null, the restore throws below.
                    folder = this.CreateMailbox(mailBoxMng, folderName);
                }
                if (null == folder)
                {
                    throw new MailSrvProviderAccounException(string.Format("Can't get mailbox '{0}'", folderName));
                }
            }

            String messageText = mailBackupReader.GetMailMessageBodyAsString(mailMessage);
            folder.AppendMessage(mailMessage.MailMessageFlagsToString(), GetMessageDate(messageText), messageText);

            // The folder state is saved before the manager itself.
            this.saveMailboxState(folder);

            mailBoxMng.Save();

            m_doRestart = true;
        }

    }
}
