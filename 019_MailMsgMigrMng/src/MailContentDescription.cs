/*
 * Writes and reads the XML description of a dump. An Accounts root holds Account elements, and
 * each Account holds MessageFile elements that record a message's UID, optional message id,
 * optional internal date, body path, folder and flags. Writing runs BeginDump, then the account
 * and message writes, then EndDump. Reading runs BeginRestore, then NextAccount and NextMessage
 * over one shared XmlTextReader cursor, then EndRestore.
 */
using System;
using System.Xml;
using System.IO;
using ixvarel;

namespace MailMsgMigrMng
{
	public class MailContentDescription
	{
		public void BeginDump(string fileName)
		{
			m_FileName = fileName;
			if (m_writer != null)
				throw new InvalidOperationException("Dump already started!");
			m_writer = new XmlTextWriter(m_FileName, null);
			m_writer.WriteStartDocument();
			m_writer.WriteStartElement(CMailAccount.Node_Accounts);
		}

		public void EndDump()
		{
			if (m_writer == null)
				throw new InvalidOperationException("Dump do not started!");
			m_writer.WriteEndElement();
			m_writer.WriteEndDocument();
			m_writer.Flush();
			m_writer.Close();
			m_writer = null;

		}

		public void WriteBeginMailAccount(CMailAccount mailAccount)
		{
			// The Account element stays open for MessageFile children until WriteEndMailAccount.
			// The password is written empty, and a stored domain replaces Domain.
			CMailAccount.WriteMailAccount(mailAccount, m_writer, false, true, true);
		}

		public void WriteEndMailAccount()
		{
			m_writer.WriteEndElement();
		}

		public void WriteMailMessage(MailMessage mailMessage)
		{
			m_writer.WriteStartElement("MessageFile");

			m_writer.WriteAttributeString("UID", mailMessage.UID);

			if (!string.IsNullOrEmpty(mailMessage.MessageId))
				m_writer.WriteAttributeString("MessageId", mailMessage.MessageId);

			// The "o" round-trip format matches the ParseExact call in readMessageFile.
			if (mailMessage.InternalDate != null)
				m_writer.WriteAttributeString("InternalDate",
					mailMessage.InternalDate.Value.ToString("o"));

			m_writer.WriteAttributeString("Body", mailMessage.BodyPath);
			m_writer.WriteAttributeString("Folder", mailMessage.FolderName);
			m_writer.WriteAttributeString("Flags", mailMessage.MailMessageFlagsToString());
			m_writer.WriteEndElement();
		}


		private XmlTextReader DumpReader
		{
			get
			{
				if (m_reader == null)
					throw new InvalidOperationException("Call begin restore first!");
				return m_reader;
			}
		}

		public void BeginRestore(TextReader textReader, Zipper archive)
		{
			if (m_reader != null)
				throw new InvalidOperationException("Restore already started!");
			m_reader = new XmlTextReader(textReader);
			m_reader.XmlResolver = null;
			m_archive = archive;
		}

		public void EndRestore()
		{
			if (m_reader == null)
				throw new InvalidOperationException("Restore was not started!");
			m_reader.Close();
			m_reader = null;
		}

		public CMailAccount NextAccount()
		{
			while (DumpReader.Read())
			{
				if (CMailAccount.IsMailAccountNode(DumpReader))
					return CMailAccount.ReadMailAccount(DumpReader);
			}
			return null;
		}

		/// <summary>
		/// Relies on NextAccount having left the cursor on an Account element. An empty Account has
		/// no children, so reading on would run into the next account. An empty MessageFile element
		/// is parsed and returned; any other node accepted by IsMailMessageNode, the Account end
		/// tag, or the end of the document gives null.
		/// </summary>
		public MailMessage NextMessage()
		{
			if (DumpReader.Name == CMailAccount.Node_Account && DumpReader.IsEmptyElement)
				return null;

			while (DumpReader.Read())
			{
				if (MailMessage.IsMailMessageNode(DumpReader))
				{
					if (DumpReader.Name == "MessageFile" && DumpReader.IsEmptyElement)
						return readMessageFile(DumpReader);
					else
						return null;
				}
				else
				{
					if (DumpReader.NodeType == XmlNodeType.EndElement && DumpReader.Name == CMailAccount.Node_Account)
						return null;
				}
			}
			return null;
		}

		private static MailMessage readMessageFile(XmlTextReader reader)
		{
			var uid = reader.GetAttribute("UID");
			var flags = reader.GetAttribute("Flags");

			var mm = new MailMessage(uid);

			mm.MessageId = reader.GetAttribute("MessageId");

			var internalDateAttr = reader.GetAttribute("InternalDate");
			// Without an InternalDate attribute, the message's internal date is left unset.
			if (internalDateAttr != null)
			{
				mm.InternalDate = DateTimeOffset.ParseExact(internalDateAttr, "o", null);
			}

			mm.BodyPath = reader.GetAttribute("Body");
			mm.SetFolderName(reader.GetAttribute("Folder"), "/");

			if (!string.IsNullOrEmpty(flags))
				mm.MailMessageFlagsFromString(flags);

			return mm;
		}

		public const string FileName = "MailMigrator.xml";

		#region private

		private string m_FileName;

		private XmlTextWriter m_writer = null;
		private XmlTextReader m_reader = null;

		private Zipper m_archive = null;
		#endregion
	}
}
