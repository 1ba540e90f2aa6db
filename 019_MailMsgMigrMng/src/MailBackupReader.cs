/*
 * Reads a mail dump archive back. The constructor opens the archive, and BeginRestore extracts the
 * XML content description into a temporary file and starts reading it. Callers then take accounts
 * with NextAccount and, for each account, messages with NextMessage until it returns null. Each
 * body comes from the message's in-memory content or from the archive entry named by its BodyPath.
 * EndRestore closes the description and the archive and deletes the temporary file, so no body can
 * be fetched after it.
 */
using System;
using System.IO;
using System.Text;
using ForeignMigratorCore.Logger;
using ixvarel;

namespace MailMsgMigrMng
{
	public class MailBackupReader : IComparable<MailBackupReader>
	{
		public string DumpFile { get { return m_dumpFile; } }

		public MailBackupReader(string dumpFile)
		{
			Logger.Debug($"Opening dump file {dumpFile}");

			m_dumpFile = dumpFile;
			m_archive = new Zipper(dumpFile, true);

			m_contentDescription = new MailContentDescription();
			// This temporary file receives the description only at BeginRestore.
			m_configFileName = MailMigratorMng.CreateTempFile("mbr-config");
		}

		public void BeginRestore()
		{
			m_archive.ExtractToFile(MailContentDescription.FileName,
				m_configFileName);
			Logger.Debug($"Config file extracted to {m_configFileName}");

			m_contentDescription.BeginRestore(
			new StreamReader(m_configFileName),
				m_archive);
		}

		public void EndRestore()
		{
			Logger.Debug($"EndRestore");
			m_contentDescription.EndRestore();

			Logger.Debug("Closing dump file");
			m_archive.Close();

			FileUtils.TryDeleteFile(m_configFileName);
		}

		public CMailAccount NextAccount()
		{
			return m_contentDescription.NextAccount();
		}

		public MailMessage NextMessage()
		{
			return m_contentDescription.NextMessage();
		}

		/// <summary>
		/// FileMode.Create overwrites any existing file at that path.
		/// </summary>
		public void SaveMailMessageBodyToFile(MailMessage message, string filename)
		{
			if (message.BodyContent != null){
				using(FileStream fs = new FileStream(filename, FileMode.Create)){
					fs.Write(message.BodyContent, 0, message.BodyContent.Length);
				}
			}else{
				Logger.Debug($"Extracting message (UID:{message.UID}) body from archive path: {message.BodyPath} to file: {filename}");
				m_archive.ExtractToFile(message.BodyPath, filename);
            }
		}
		public string GetMailMessageBodyAsString(MailMessage message)
		{
			if (message.BodyContent != null)
			{
				// Decodes the same way as the archive path below, so non-ASCII bytes are kept.
				return new StreamReader(new MemoryStream(message.BodyContent)).ReadToEnd();
			}
			else
			{
				Logger.Debug($"Extracting message (UID:{message.UID}) body from archive path: {message.BodyPath}");
				var stream = m_archive.GetFileStream(message.BodyPath);
				// This stream reads with the reader's default encoding, as the in-memory path does.
				StreamReader reader = new StreamReader(stream);
				var result = reader.ReadToEnd();
				Logger.Debug($"Message content extracted. Size: {result.Length}");
				return result;
			}
		}

		/// <summary>
		/// Unlike the other body methods, this always reads the archive entry and ignores any
		/// in-memory content.
		/// </summary>
		public Stream GetMailMessageBodyAsStream(MailMessage message)
		{
			Logger.Debug($"Extracting message (UID:{message.UID}) body from archive path: {message.BodyPath}");
			return m_archive.GetFileStream(message.BodyPath);
		}


		private readonly Zipper m_archive;

		MailContentDescription m_contentDescription;
		string m_configFileName;
		private string m_dumpFile;

		#region IComparable<MailBackupReader> Members

		/// <summary>
		/// Orders readers by dump file path, ignoring case; a null argument sorts first.
		/// </summary>
		public int CompareTo(MailBackupReader other)
		{
			if (other == null)
				return 1;

			return m_dumpFile.ToLower().CompareTo(other.m_dumpFile.ToLower());
		}

		#endregion
	}
}
