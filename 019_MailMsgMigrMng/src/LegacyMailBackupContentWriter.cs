/*
 * Stores backup content as plain files and folders under the dump folder given at construction,
 * writing each item to disk as soon as it is added.
 */
using System.IO;

namespace MailMsgMigrMng
{
	public class LegacyMailBackupContentWriter : IMailBackupContentWriter
	{
		private string m_dumpFolder;

		public LegacyMailBackupContentWriter(string dumpFolder)
		{
			m_dumpFolder = dumpFolder;
		}

		#region IMailBackupContentWriter

		public void AddMailContentDescription(string fileName)
		{
			// The description always becomes MailMigrator.xml at the dump root, and the copy
			// throws if that file already exists.
			File.Copy(fileName, Path.Combine(m_dumpFolder, "MailMigrator.xml"));
		}

		public void AddMailAccount(string accountName)
		{
			var dumpMailboxFolder = Path.Combine(m_dumpFolder, accountName);
			if (!Directory.Exists(dumpMailboxFolder))
			{
				Directory.CreateDirectory(dumpMailboxFolder);
			}
		}

		public void AddMailMessageFile(string pathInDump, string messageFilePath)
		{
			File.Copy(messageFilePath, Path.Combine(m_dumpFolder, pathInDump));
		}

		public void AddMailMessageString(string pathInDump, string messageFileContent)
		{
			File.WriteAllText(Path.Combine(m_dumpFolder, pathInDump), messageFileContent);
		}

		public void AddAutoresponderAttachmentFile(string pathInDump, string attachmentFilePath)
		{
			var attachmentPath = Path.Combine(m_dumpFolder, pathInDump);
			// Missing parent folders are created first, whereas AddMailMessageFile and
			// AddMailMessageString expect theirs to exist already.
			Directory.CreateDirectory(Path.GetDirectoryName(attachmentPath));
			File.Copy(attachmentFilePath, attachmentPath);
		}

		/// <summary>
		/// Nothing is buffered, so there is nothing to flush.
		/// </summary>
		public void Save() { }
		#endregion
	}
}
