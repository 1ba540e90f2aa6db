/*
 * Walks a SmarterMail account's mailboxes and messages through late-bound dynamic objects, and
 * reads a message's date from its raw headers. iterateAccountMailboxes builds a mailbox manager
 * for the account, works out a folder path for each mailbox and passes the mailbox and path to a
 * callback. iterateAccountMessages supplies that callback: it reads messages one by one by index
 * and hands each to its own action. Missing members on the dynamic objects raise
 * RuntimeBinderException, which is logged as an API-change warning when no path can be found.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;
using System.Collections.Generic;
using Microsoft.CSharp.RuntimeBinder;

using MailMsgMigrMng;


namespace SmarterMailmailsrvprovider
{
    public sealed partial class SmarterMailSrvProvider : MailSrvProvider
    {
        #region Private methods

        void iterateAccountMailboxes(CMailAccount mailAccount, ProcessMailbox action)
        {
            dynamic sourceClass = createMailBoxMng(mailAccount);
            int messageCount = 0;
            
            // Each name from MailboxNames is looked up again through GetMailbox. A null result
            // aborts the whole account with an exception.
            foreach (object mailbox in sourceClass.MailboxNames as System.Collections.IList)
            {
                CheckBreak();
                // Path requires mailbox
                dynamic mailboxClass = sourceClass.GetMailbox(mailbox.ToString());
                if (mailboxClass == null)
                {
                    throw new MailSrvProviderAccounException(String.Format("Can not create mailboxclass '{0}' for account  {1}",
                        mailbox, mailAccount.DisplayName));
                }
                
                String mailBoxPath = null;
                RuntimeBinderException foldernameException = null;
                RuntimeBinderException relativePathException = null;
                Exception foldernameError = null;
                Exception relativePathError = null;
                try
                {
                    // Name is tried first. Any failure is only remembered here, because the
                    // fallback below may still produce a path.
                    mailBoxPath = mailboxClass.Name;
                }
                catch (RuntimeBinderException ex)
                {
                    foldernameException = ex;
                }
                catch(Exception ex)
                {
                    foldernameError = ex;
                }

                if (mailBoxPath == null)
                {
                    try
                    {
                        string root = mailBoxPath = mailboxClass.RootDirectory;
                        string userFolder = mailBoxPath = sourceClass.Path;
                        if (root != null && userFolder != null && root.Length > userFolder.Length)
                        {
                            mailBoxPath = root.Substring(userFolder.Length);
                        }
                    }
                    catch (RuntimeBinderException ex)
                    {
                        relativePathException = ex;
                    }
                    catch (Exception ex)
                    {
                        relativePathError = ex;
                    }
                }

                // Errors are logged only when both attempts gave no path. Binder failures become
                // warnings, and other exceptions go to HandleException.
                if (mailBoxPath == null)
                {
                    if (foldernameException != null)
                    {
                        MailLogger.Warning("SmarterMail API changes detected", foldernameException.Message);
                    }
                    else if (foldernameError != null)
                    {
                        MailLogger.HandleException(foldernameError, false, true);
                    }

                    if (relativePathException != null)
                    {
                        MailLogger.Warning("SmarterMail API changes detected", relativePathException.Message);
                    }
                    else if(relativePathError != null)
                    {
                        MailLogger.HandleException(relativePathError, false, true);
                    }
                }

                if (!String.IsNullOrEmpty(mailBoxPath))
                {
                    // Example: "\Mail\Inbox\" is trimmed to "Mail\Inbox", its first five
                    // characters match "Mail\" ignoring case, and "Inbox" is left. A bare "Mail"
                    // is too short to be stripped.
                    mailBoxPath = mailBoxPath.Trim('\\');
                    
                    if(mailBoxPath.Length>"Mail\\".Length 
                        && String.Compare(mailBoxPath.Substring(0, "Mail\\".Length), "Mail\\", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        mailBoxPath = mailBoxPath.Substring("Mail\\".Length).Trim('\\');
                    }
                }

                // The callback runs even when no path was found, in which case it receives null or
                // an empty string.
                messageCount += action(mailboxClass, mailBoxPath);
            }
        }
        
        void iterateAccountMessages(CMailAccount mailAccount, ProcessMailMessage action)
        {
            iterateAccountMailboxes(mailAccount, delegate(dynamic mailbox, string folderName)
                {
                    MailLogger.Debug("Iterate folder content", folderName);
                    int msgIdx = 1;
                    int retryCount = 0;
                    dynamic message;
                    // Message indices start at 1, and a null from GetMessage ends the folder.
                    while ((message = mailbox.GetMessage(msgIdx)) != null)
                    {
                        try
                        {
                            // The index advances before the action runs, so a message that throws
                            // is skipped rather than fetched again on every pass.
                            msgIdx++;
                            action(message, folderName);
                        }
                        catch(Exception ex)
                        {
                            // When CanCotinueWork rejects the error, it propagates and ends the
                            // whole account walk. Otherwise the error is logged under
                            // user/folder/Uid and counted, and the count becomes this callback's
                            // return value.
                            if (!CanCotinueWork(ex))
                            {
                                throw;
                            }
                            else
                            {
                                LogReadMessageFailed(String.Format("{0}/{1}/{2}", mailAccount.UserName, folderName, message.Uid), ex.Message);
                                MailLogger.Debug(ex.ToString());
                                ++retryCount;
                            }
                        }
                    }

                    // msgIdx - 1 is the number of messages fetched, failed ones included.
                    LogMessageCount(msgIdx - 1, mailAccount);
                    return retryCount;
                });
        }

        static DateTime GetMessageDate(string msgtext)
        {
            try
            {
                // Encoding.ASCII replaces non-ASCII characters with '?', which is acceptable
                // because only header dates are read.
                CRfc822Reader reader = new CRfc822Reader(System.Text.Encoding.ASCII.GetBytes(msgtext));

                // get 1st MIME message date from header
                Nullable<DateTime> date;
                // The order of sources is the Date header, then the last entry of the Received
                // dates, then the current local time. Any parsing exception also falls through to
                // the current time.
                if ((date=reader.DateAsDateTime) != null)
                {
                    return date.Value;
                }

                List<DateTime> dates = reader.ReceivedDateAsDateTime;
                if (dates.Count > 0)
                {
                    return dates[dates.Count - 1];  // use last from 'Received' headers
                }
            }
            catch (Exception ex)
            {
                MailLogger.Debug("Failed to get message date", ex.ToString());
            }

            MailLogger.Debug("Unable to extract message date from mail headers, use current date instead.");
            return DateTime.Now;
        }

        #endregion
     }
}
