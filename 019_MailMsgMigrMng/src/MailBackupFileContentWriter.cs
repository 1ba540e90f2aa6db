using System;
using System.IO;
using ixvarel;

namespace MailMsgMigrMng
{
	public class MailBackupFileContentWriter : IMailBackupContentWriter
	{
		/// <summary>
		/// HRESULTs that mean the disk is full or a file-system size limit was reached.
		/// </summary>
		const int ERROR_DISK_FULL = unchecked((int)0x80070070);
		const int ERROR_FILE_SYSTEM_LIMITATION = unchecked((int)0x80070299);

		private Zipper m_archive;
		private Zipper m_attachmentsArchive;

		public MailBackupFileContentWriter(string dumpFile, string attachmentsDumpFile)
		{
			m_archive = new Zipper(dumpFile, false);
			if (attachmentsDumpFile != null)
			{
				m_attachmentsArchive = new Zipper(attachmentsDumpFile, false);
			}
		}

		public void AddMailContentDescription(string fileName)
		{
			try
			{
				m_archive.AddFileToZip(MailContentDescription.FileName, fileName);
			}
			catch (Exception ex)
			{
				if (IsFatal(ex))
				{
					throw new MailSrvProviderFatalException(string.Format("Unable to pack mail messages description: {0}", ex.Message), ex);
				}
				throw;
			}
		}

		public void AddMailAccount(string accountName)
		{
			//不用实现
		}

		public void AddMailMessageFile(string pathInDump, string messageFilePath)
		{
			try
			{
				m_archive.AddFileToZip(pathInDump, messageFilePath);
			}
			catch (Exception ex)
			{
				if (IsFatal(ex))
				{
					throw new MailSrvProviderFatalException(string.Format("Unable to pack mail messages: {0}", ex.Message), ex);
				}
				throw;
			}
		}

		public void AddMailMessageString(string pathInDump, string messageFileContent)
		{
			try
			{
				m_archive.AddStringToZip(pathInDump, messageFileContent);
			}
			catch (Exception ex)
			{
				if (IsFatal(ex))
				{
					throw new MailSrvProviderFatalException(string.Format("Unable to pack mail messages: {0}", ex.Message), ex);
				}
				throw;
			}
		}

		public void AddAutoresponderAttachmentFile(string pathInDump, string attachmentFilePath)
		{
			// When no attachments archive was given, attachments are skipped without a message.
			if (m_attachmentsArchive == null)
			{
				return;
			}

			try
			{
				m_attachmentsArchive.AddFileToZip(pathInDump, attachmentFilePath);
			}
			catch (Exception ex)
			{
				if (IsFatal(ex))
				{
					throw new MailSrvProviderFatalException(string.Format("Unable to pack mail messages: {0}", ex.Message), ex);
				}
				throw;
			}
		}

		public void Save()
		{
			m_archive.Close();
			if (m_attachmentsArchive != null)
			{
				m_attachmentsArchive.Close();
			}
		}

		/// <summary>
		/// Определяет, является ли ошибка фатальной, после которой экспорт нельзя продолжать.
		/// 1. Если место на диске закончилось - невозможно продолжить экспорт.
		/// 2. Может быть ограничение файловой системы на размер файла - невозможно продолжить экспорт.
		/// </summary>
		private bool IsFatal(Exception e)
		{
			var ioe = e as IOException;
			if (ioe != null)
			{
				if (ioe.HResult == ERROR_DISK_FULL || ioe.HResult == ERROR_FILE_SYSTEM_LIMITATION)
				{
					return true;
				}

				// SharpZipLib не удаляет частично созданный файл после ошибки "диск полон" и пытается записать следующий файл
				// в тот же самый архив без удаления уже существующих файлов, что тоже невозможно сделать.
				// Поэтому если есть подозрение на ошибку SharpZip - рассмариваем эту ошибку как фатальную.
				if (ioe.Message == "Entries cannot be created while previously created entries are still open.")
				{
					return true;
				}
			}

			// Другие типы ошибок не рассматриваются как фатальные
			return false;
		}
	}
}
