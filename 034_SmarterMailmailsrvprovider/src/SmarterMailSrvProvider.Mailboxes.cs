using System;
using Microsoft.CSharp.RuntimeBinder;

using MailMsgMigrMng;

namespace SmarterMailmailsrvprovider
{
    public sealed partial class SmarterMailSrvProvider : MailSrvProvider
    {
        /// <summary>
        /// Creates the account's folder of this name ('/' between levels) through its mailbox
        /// manager and returns it; null when the server's API has no such call.
        /// </summary>
        private object CreateMailbox(dynamic mailBoxMng, string folderName)
        {
            try
            {
                return mailBoxMng.CreateMailbox(folderName);
            }
            catch (RuntimeBinderException ex)
            {
                MailLogger.Warning("SmarterMail API changes detected", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Stores the folder's state (its messages, UIDs and flags) after a message was added.
        /// </summary>
        private void saveMailboxState(dynamic folder)
        {
            try
            {
                folder.Save();
            }
            catch (RuntimeBinderException ex)
            {
                MailLogger.Warning("SmarterMail API changes detected", ex.Message);
            }
        }
    }
}
