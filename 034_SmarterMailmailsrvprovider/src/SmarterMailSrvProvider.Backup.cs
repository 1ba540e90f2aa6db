/*
 * Backs up a mail account's messages through the given writer, in one of two modes. In selective
 * mode it pulls include entries for the user one at a time, opens the mailbox named by each
 * entry's directory, treats the entry's file name as a message UID, and dumps that message.
 * Otherwise it dumps each message that the account iteration passes to its callback. CheckBreak
 * runs before each message in both modes.
 */
using System;
using System.IO;
using System.Data.Odbc;
using System.Management;
using MailMsgMigrMng;

namespace SmarterMailmailsrvprovider
{
    public sealed partial class SmarterMailSrvProvider : MailSrvProvider
    {
        protected override void DoBackupMessages(CMailAccount mailAccount, MailBackupWriter dumper)
        {
            if (IsSelectiveMessageBackup())
            {
                dynamic smbuMailager = createMailBoxMng(mailAccount);
                var userName = mailAccount.UserNameWithoutDomain;
                string entry;
                int errCount = 0;
                string currentDir = null;
                dynamic mbox = null;
                while ((entry = GetNextIncludesEntry(userName)) != null)
                {
                    CheckBreak();
                    try
                    {
                        var dir = Path.GetDirectoryName(entry);
                        dynamic temp = smbuMailager.GetMailbox(dir);
                        if (temp == null)
                        {
                            MailLogger.Debug(String.Format("Mailbox for name {0} is null", dir));
                            continue;
                        }
                      
                        // The UID dictionary is rebuilt only when the directory changes, so
                        // consecutive entries from one folder share it.
                        if (currentDir != dir)
                        {
                            currentDir = dir;
                            mbox = temp.BuildUidToMessageDictionary();
                        }

                        // For an entry such as "Inbox/123.eml" the directory is "Inbox" and the
                        // UID is 123; a non-numeric name throws here and lands in the catch.
                        uint uid = Convert.ToUInt32(Path.GetFileNameWithoutExtension(entry));
                        if (!mbox.ContainsKey(uid))
                        {
                            MailLogger.Debug("Message not found in mailbox" + uid.ToString());
                            continue;
                        }

                        dumper.DumpMessage(getMailMessage(mbox[uid], Path.GetDirectoryName(entry), mailAccount, dumper));
                    }
                    catch (Exception ex)
                    {
                        // A failing entry is logged and marked skipped, and the loop moves on to
                        // the next entry.
                        LogReadMessageFailed(string.Format("{0}/{1}",mailAccount.UserName,entry), ex.Message);
                        MailLogger.Debug(ex.ToString());
                        SkipEntry(String.Format("{0}/{1}", userName, entry));
                        errCount++;
                    }
                }
            }
            else
            {
                iterateAccountMessages(mailAccount, (message, folderName) =>
                {
                    CheckBreak();
                    dumper.DumpMessage(getMailMessage(message, folderName, mailAccount, dumper));
                });
            }
        }
    }
}
