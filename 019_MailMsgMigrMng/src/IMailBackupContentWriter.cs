/*
 * Declares the write side of a mail backup dump: adding a content description, accounts, messages
 * as files or strings, autoresponder attachment files, and Save.
 */
namespace MailMsgMigrMng
{
    public interface IMailBackupContentWriter
    {
        void AddMailContentDescription(string fileName);
        void AddMailAccount(string accountName);
        void AddMailMessageFile(string pathInDump, string messageFilePath);
        void AddMailMessageString(string pathInDump, string messageFileContent);
        void AddAutoresponderAttachmentFile(string pathInDump, string attachmentFilePath);
        void Save();
    }
}
