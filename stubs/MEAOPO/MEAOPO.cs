// Stands in for MailEnable's COM administration object MEAOPO.MailBox (registered by stubs/setup as
// regasm registers a .NET class), which the MailEnable mail provider (021) asks whether a mailbox
// exists. A mailbox of a post office exists when its folder does, <Mail Root>\<post office>\MAILROOT\
// <mailbox>; the mail root is Mail Root Directory of HKLM\SOFTWARE\Mail Enable\Mail Enable\connectors\sf.
using System.IO;
using Microsoft.Win32;

namespace MEAOPO
{
	public class MailBox
	{
		public string Host { get; set; }
		public string Postoffice { get; set; }
		public string Mailbox { get; set; }
		public string RedirectAddress { get; set; }
		public int RedirectStatus { get; set; }
		public int Size { get; set; }
		public int Status { get; set; }

		/// <summary>
		/// 1 when the mailbox of Postoffice and Mailbox exists, else 0.
		/// </summary>
		public int GetMailBox()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Mail Enable\Mail Enable\connectors\sf"))
			{
				string root = key == null ? null : key.GetValue("Mail Root Directory") as string;
				if (root == null || string.IsNullOrEmpty(Postoffice) || string.IsNullOrEmpty(Mailbox))
					return 0;
				return Directory.Exists(Path.Combine(root, Postoffice, "MAILROOT", Mailbox)) ? 1 : 0;
			}
		}
	}
}
