using System;

namespace MailMsgMigrMng
{
    /// <summary>
    /// The work of each capability, overridden by the providers that have it; the others throw.
    /// </summary>
    public abstract partial class MailSrvProvider
    {
        protected virtual bool DoCheckAccount(CMailAccount MailAccount)
        {
            CapabilityNotSupported("Check mail account");
            return false;
        }

        protected virtual void DoBackupMessages(CMailAccount MailAccount, MailBackupWriter Dumper)
        {
            CapabilityNotSupported("Backup Mail Messages");
        }

        protected virtual void DoRestoreMessage(CMailAccount MailAccount, MailMessage MailMessage, MailBackupReader dumpReader)
        {
            CapabilityNotSupported("Restore Mail Messages");
        }

        /// <summary>
        /// The account's top folder in the listing, its size and modification time; false when
        /// the account has no mailbox.
        /// </summary>
        protected virtual bool GetMailboxAttributes(CMailAccount MailAccount, out string rootFolderName, out long size, out DateTime modificationTime)
        {
            CapabilityNotSupported("List Mail Messages");
            rootFolderName = null;
            size = 0;
            modificationTime = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Writes the account's messages with AddMessageToListing.
        /// </summary>
        protected virtual void ListAccountMessages(CMailAccount MailAccount)
        {
            CapabilityNotSupported("List Mail Messages");
        }
    }
}
