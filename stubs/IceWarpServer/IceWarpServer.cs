// Stands in for the COM API of the IceWarp (Merak) mail server, the classes APIObject, DomainObject
// and AccountObject (ProgIDs IceWarpServer.*, registered by stubs/setup as regasm registers a .NET
// class) that the Merak mail provider (016) asks for the server's mail folder and its accounts.
// The server's data is its mail folder, <InstallDir>\mail (InstallDir of
// HKLM\SOFTWARE\IceWarp\IceWarp Server): each folder there is a domain, each folder of a domain an
// IMAP account, whose mailbox is that folder. As the server does when it opens a mailbox, opening
// an account gives each of its folders that holds messages (*.imap, *.tmp) and no imapindex.dat a
// new index, one line a message: its name up to '-', its size and its flags (none).
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace IceWarpServer
{
	public class APIObject
	{
		internal static string MailPath
		{
			get
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IceWarp\IceWarp Server"))
				{
					string installDir = key == null ? null : key.GetValue("InstallDir") as string;
					return installDir == null ? null : Path.Combine(installDir, "mail");
				}
			}
		}

		internal static string[] Domains()
		{
			return Directory.Exists(MailPath) ? Directory.GetDirectories(MailPath).Select(Path.GetFileName).OrderBy(d => d).ToArray() : new string[0];
		}

		public object GetProperty(string name)
		{
			return name == "C_System_Storage_Dir_MailPath" ? MailPath : null;
		}

		public int GetDomainCount()
		{
			return Domains().Length;
		}

		public object GetDomain(int index)
		{
			string[] domains = Domains();
			return index >= 0 && index < domains.Length ? domains[index] : null;
		}
	}

	public class DomainObject
	{
		private string m_name;

		public bool Open(string name)
		{
			if (string.IsNullOrEmpty(name) || !APIObject.Domains().Contains(name, StringComparer.OrdinalIgnoreCase))
				return false;
			m_name = name;
			return true;
		}

		/// <summary>
		/// The account of this domain, by its name with or without the domain; null when none.
		/// </summary>
		public object OpenAccount(string name)
		{
			var account = new AccountObject();
			return m_name != null && account.Open(name.Contains("@") ? name : name + "@" + m_name) ? account : null;
		}
	}

	public class AccountObject
	{
		private const int IMAP = 2;
		private string m_mailbox;

		public bool Open(string email)
		{
			int at = email == null ? -1 : email.IndexOf('@');
			if (at <= 0 || !APIObject.Domains().Contains(email.Substring(at + 1), StringComparer.OrdinalIgnoreCase))
				return false;
			string mailbox = Path.Combine(email.Substring(at + 1), email.Substring(0, at));
			string folder = Path.Combine(APIObject.MailPath, mailbox);
			if (!Directory.Exists(folder))
				return false;
			m_mailbox = mailbox + Path.DirectorySeparatorChar;
			foreach (string dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Concat(new[] { folder }))
				indexFolder(dir);
			return true;
		}

		public object GetProperty(string name)
		{
			if (name == "U_MailBoxPath")
				return m_mailbox;
			if (name == "U_AccountType")
				return IMAP;
			return null;
		}

		private static void indexFolder(string dir)
		{
			string index = Path.Combine(dir, "imapindex.dat");
			var messages = Directory.GetFiles(dir).Where(f => f.EndsWith(".imap", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f).ToArray();
			if (messages.Length == 0 || File.Exists(index))
				return;
			File.WriteAllLines(index, messages.Select(f => Path.GetFileNameWithoutExtension(f).Split('-')[0].ToLowerInvariant() + "," + new FileInfo(f).Length + ",0"));
		}
	}
}
