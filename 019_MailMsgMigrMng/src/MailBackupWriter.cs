/*
 * Writes a mail dump through an IMailBackupContentWriter while building the dump's XML content
 * description in a temporary file. Calls go BeginDump, then for each account BeginDumpAccount, a
 * body save followed by DumpMessage for each message, and EndDumpAccount. EndDump then closes the
 * description, hands it to the content writer, saves, and deletes the temporary file. Body paths
 * come from a per-account counter that DumpMessage advances, so a body must be saved before its
 * message is written.
 */
using System;
using System.IO;
using System.Text;
using ixvarel;

namespace MailMsgMigrMng
{
	public class MailBackupWriter
	{
		public MailBackupWriter(IMailBackupContentWriter contentWriter)
		{
			m_contentWriter = contentWriter;
			m_contentDescription = new MailContentDescription();
			m_configFileName = MailMigratorMng.CreateTempFile("mbw-config");
		}

		public void BeginDump()
		{
			m_contentDescription.BeginDump(m_configFileName);
		}

		public void EndDump()
		{
			m_contentDescription.EndDump();
			m_contentWriter.AddMailContentDescription(m_configFileName);
			m_contentWriter.Save();

			FileUtils.TryDeleteFile(m_configFileName);
		}

		public void BeginDumpAccount(CMailAccount mailAccount)
		{
			// Numbering restarts at 1 for each account.
			m_msgCounter = 1;
			m_contentWriter.AddMailAccount(mailAccount.StoredUserNameWithDomain);
			m_contentDescription.WriteBeginMailAccount(mailAccount);
		}

		public void EndDumpAccount()
		{
			m_contentDescription.WriteEndMailAccount();
		}

		public void DumpMessage(MailMessage message)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));
			m_contentDescription.WriteMailMessage(message);
			m_msgCounter++;
		}

		private string getMessageBodyPath(CMailAccount mailAccount)
		{
			return string.Format("{0}/Msg{1}.msg", mailAccount.StoredUserNameWithDomain, m_msgCounter);
		}


		public string SaveMailMessageBodyFromFile(CMailAccount mailAccount, string filePath)
		{
			var messageBodyPath = getMessageBodyPath(mailAccount);
			MailLogger.Debug($"SaveMailMessageBodyFromFile {filePath} into path {messageBodyPath}");
			m_contentWriter.AddMailMessageFile(messageBodyPath, filePath);

			return messageBodyPath;
		}

		/// <summary>
		/// Uses the given path as is, so the counter plays no part.
		/// </summary>
		public void SaveMailMessageBodyFromFile(string messageBodyPath, string filePath)
		{
			MailLogger.Debug($"SaveMailMessageBodyFromFile {filePath} into path {messageBodyPath}");
			m_contentWriter.AddMailMessageFile(messageBodyPath, filePath);
		}

		public string SaveMailMessageBodyFromStream(CMailAccount mailAccount, MemoryStream stream)
		{
			// The bytes go into the dump as they are (8-bit mail too), through a temporary file.
			var bodyFile = MailMigratorMng.CreateTempFile("mbw-body");
			// The temporary file is deleted even if adding it to the dump fails.
			try
			{
				File.WriteAllBytes(bodyFile, stream.ToArray());
				return SaveMailMessageBodyFromFile(mailAccount, bodyFile);
			}
			finally
			{
				FileUtils.TryDeleteFile(bodyFile);
			}
		}

		public string SaveMailMessageBodyFromString(CMailAccount mailAccount, string content)
		{
			var messageBodyPath = getMessageBodyPath(mailAccount);
			m_contentWriter.AddMailMessageString(messageBodyPath, content);

			return messageBodyPath;

		}
		public void SaveMailMessageBodyFromString(string messageBodyPath, string content)
		{
			m_contentWriter.AddMailMessageString(messageBodyPath, content);
		}

		public void SaveAutoresponderAttachmentFromFile(CMailAccount mailAccount, string filePath)
		{
			// Attachments are grouped by the user part without its domain, for example
			// "bob/reply.txt".
			m_contentWriter.AddAutoresponderAttachmentFile(
				$"{mailAccount.UserNameWithoutDomain}/{Path.GetFileName(filePath)}", filePath);
		}

		private IMailBackupContentWriter m_contentWriter;

		private MailContentDescription m_contentDescription;
		private string m_configFileName;
		private int m_msgCounter = 0;
	}
}
