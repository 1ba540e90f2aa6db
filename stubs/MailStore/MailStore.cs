// Stands in for SmarterMail's MailStore.dll, which the SmarterMail mail provider (034) loads from the
// server's Service folder (InstallPath of HKLM\SOFTWARE\SmarterTools\SmarterMail, then Service) and
// binds at run time: the domains (DataManager), an account's mail folders
// (Mailboxes.MailboxManager, Mailbox) and their messages. The store is the folder rootMailPath of
// Service\mailConfig.xml: each folder in it is a domain, an account's mail is
// <domain>\users\<user>\Mail, where mailboxes.xml lists its folders; each folder holds one file
// <uid>.eml a message and mailbox.xml, its UIDVALIDITY, next UID and each message's flags and date.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

[assembly: AssemblyVersion("16.3.0.0")]

namespace MailStore
{
	public class DomainInfo
	{
		public string name { get; set; }
		public string directory { get; set; }
	}

	public class DomainList
	{
		public List<DomainInfo> DomainsList { get; set; }
	}

	public static class DataManager
	{
		/// <summary>
		/// The store's folder: rootMailPath of the server's mailConfig.xml.
		/// </summary>
		public static string RootMailPath
		{
			get
			{
				string installPath;
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SmarterTools\SmarterMail"))
					installPath = key == null ? null : key.GetValue("InstallPath") as string;
				if (installPath == null)
					throw new InvalidOperationException("SmarterMail is not installed");
				return (string)XDocument.Load(Path.Combine(installPath, "Service", "mailConfig.xml")).Descendants("rootMailPath").First();
			}
		}

		public static DomainList GetDomainList()
		{
			return new DomainList
			{
				DomainsList = Directory.GetDirectories(RootMailPath).OrderBy(d => d)
					.Select(d => new DomainInfo { name = Path.GetFileName(d), directory = d }).ToList()
			};
		}
	}

	/// <summary>
	/// A message's flags, as the server keeps them.
	/// </summary>
	public class MessageFlags
	{
		private static readonly string[] s_words = { @"\Seen", @"\Answered", @"\Flagged", @"\Draft", @"\Deleted", "$Forwarded", "$MDNSent" };
		private readonly bool[] m_set = new bool[s_words.Length];

		public MessageFlags(string words)
		{
			foreach (string word in (words ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int i = Array.FindIndex(s_words, w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase));
				if (i >= 0)
					m_set[i] = true;
			}
		}

		public bool IsSeen { get { return m_set[0]; } set { m_set[0] = value; } }
		public bool IsReplied { get { return m_set[1]; } set { m_set[1] = value; } }
		public bool IsFlagged { get { return m_set[2]; } set { m_set[2] = value; } }
		public bool IsDraft { get { return m_set[3]; } set { m_set[3] = value; } }
		public bool IsDeleted { get { return m_set[4]; } set { m_set[4] = value; } }
		public bool IsForwarded { get { return m_set[5]; } set { m_set[5] = value; } }
		public bool IsReceiptChecked { get { return m_set[6]; } set { m_set[6] = value; } }

		/// <summary>
		/// The flags as bits, in the order of their words.
		/// </summary>
		public int FullValue
		{
			get { return Enumerable.Range(0, m_set.Length).Where(i => m_set[i]).Sum(i => 1 << i); }
		}

		public override string ToString()
		{
			return string.Join(" ", Enumerable.Range(0, m_set.Length).Where(i => m_set[i]).Select(i => s_words[i]));
		}
	}

	public class Message
	{
		private readonly string m_file;

		internal Message(string file, uint uid, MessageFlags flags, DateTime date)
		{
			m_file = file;
			Uid = uid;
			Flags = flags;
			Date = date;
		}

		public uint Uid { get; private set; }
		public MessageFlags Flags { get; private set; }
		public DateTime Date { get; private set; }

		public void GetText(ref string text)
		{
			text = File.ReadAllText(m_file, Encoding.UTF8);
		}
	}

	public class Mailbox
	{
		private readonly List<Message> m_messages = new List<Message>();
		private uint m_nextUid = 1;

		internal Mailbox(string name, string rootDirectory)
		{
			Name = name;
			RootDirectory = rootDirectory;
			string index = Path.Combine(rootDirectory, "mailbox.xml");
			if (!File.Exists(index))
			{
				UidValidityValue = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
				return;
			}
			XElement mailbox = XDocument.Load(index).Root;
			UidValidityValue = (uint)mailbox.Attribute("uidValidity");
			m_nextUid = (uint)mailbox.Attribute("nextUid");
			foreach (XElement m in mailbox.Elements("message"))
				m_messages.Add(new Message(Path.Combine(rootDirectory, (uint)m.Attribute("uid") + ".eml"), (uint)m.Attribute("uid"),
					new MessageFlags((string)m.Attribute("flags")), (DateTime)m.Attribute("date")));
		}

		public string Name { get; private set; }
		public string RootDirectory { get; private set; }
		public uint UidValidityValue { get; private set; }

		/// <summary>
		/// The message at a position counted from 1; null past the last.
		/// </summary>
		public Message GetMessage(int index)
		{
			return index >= 1 && index <= m_messages.Count ? m_messages[index - 1] : null;
		}

		public Message GetMessage(uint uidValidity, uint uid)
		{
			return uidValidity == UidValidityValue ? m_messages.FirstOrDefault(m => m.Uid == uid) : null;
		}

		public Dictionary<uint, Message> BuildUidToMessageDictionary()
		{
			return m_messages.ToDictionary(m => m.Uid);
		}

		/// <summary>
		/// Stores a message with the next UID; flags are IMAP words (\Seen \Answered ...).
		/// </summary>
		public void AppendMessage(string flags, DateTime date, string text)
		{
			uint uid = m_nextUid++;
			string file = Path.Combine(RootDirectory, uid + ".eml");
			File.WriteAllText(file, text, new UTF8Encoding(false));
			m_messages.Add(new Message(file, uid, new MessageFlags(flags), date));
		}

		/// <summary>
		/// Writes the folder's mailbox.xml.
		/// </summary>
		public void Save()
		{
			new XElement("mailbox", new XAttribute("uidValidity", UidValidityValue), new XAttribute("nextUid", m_nextUid),
				m_messages.Select(m => new XElement("message", new XAttribute("uid", m.Uid), new XAttribute("flags", m.Flags.ToString()),
					new XAttribute("date", m.Date.ToUniversalTime())))).Save(Path.Combine(RootDirectory, "mailbox.xml"));
		}
	}
}

namespace MailStore.Mailboxes
{
	/// <summary>
	/// An account's mail folders, in the folder Path.
	/// </summary>
	public class MailboxManager
	{
		private readonly List<string> m_names = new List<string>();

		public MailboxManager(string userName, string path)
		{
			UserName = userName;
			Path = path;
			string list = System.IO.Path.Combine(path, "mailboxes.xml");
			if (File.Exists(list))
				m_names.AddRange(XDocument.Load(list).Root.Elements("mailbox").Select(m => (string)m.Attribute("name")));
		}

		public string UserName { get; private set; }
		public string Path { get; private set; }

		public List<string> MailboxNames
		{
			get { return new List<string>(m_names); }
		}

		public Mailbox Inbox
		{
			get { return GetMailbox("Inbox"); }
		}

		/// <summary>
		/// The folder of this name ('/' between levels); null when there is none.
		/// </summary>
		public Mailbox GetMailbox(string name)
		{
			string found = m_names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			return found == null ? null : new Mailbox(found, System.IO.Path.Combine(Path, found));
		}

		public Mailbox CreateMailbox(string name)
		{
			if (GetMailbox(name) == null)
			{
				Directory.CreateDirectory(System.IO.Path.Combine(Path, name));
				m_names.Add(name);
			}
			return GetMailbox(name);
		}

		/// <summary>
		/// Writes the list of folders, mailboxes.xml.
		/// </summary>
		public void Save()
		{
			Directory.CreateDirectory(Path);
			new XElement("mailboxes", m_names.Select(n => new XElement("mailbox", new XAttribute("name", n))))
				.Save(System.IO.Path.Combine(Path, "mailboxes.xml"));
		}
	}
}
