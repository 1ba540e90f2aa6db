using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using psacommon;

namespace reconfigurator
{
	/// <summary>
	/// The reconfigurator's main window, from which its screens open (Check &amp; Repair, Disk
	/// Permissions, the IP change), and what they share: the panel's settings, the log, the MySQL
	/// service. The program shows the service splash, which starts the panel's service, then this
	/// window; when the window closes, the splash stops what it started.
	/// </summary>
	public class Reconfigurator : System.Windows.Forms.Form
	{
		public const string MySQLServiceName = "MySQL";
		public const string MySQLServiceExe = "mysqld.exe";

		/// <summary>
		/// HKLM\SOFTWARE\Zalnotor\PSA Config\Config, opened anew on each use; null when missing.
		/// </summary>
		public static RegistryKey zalnotorConfigKey
		{
			get { return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zalnotor\PSA Config\Config"); }
		}

		public static void AddToLog(string message, EventLogEntryType type)
		{
			Log.WriteEntry(message, type);
		}

		/// <summary>
		/// How many characters of text, in the form's font, fit across the form less its margins.
		/// </summary>
		public static int RecalculateProgressMaximumTextLength(Form form, string text)
		{
			string sample = 0 < text.Length ? text : "W";
			return Math.Max(1, (form.ClientSize.Width - 16) * sample.Length / Math.Max(1, TextRenderer.MeasureText(sample, form.Font).Width));
		}

		[STAThread]
		static void Main()
		{
			using (ServicesCtrlSplashScr splash = new ServicesCtrlSplashScr())
			{
				splash.ShowDialog();
				Application.Run(new Reconfigurator());
				splash.ShowDialog();
			}
		}

		Reconfigurator()
		{
			this.Text = "Zalnotor Reconfigurator";
			this.ClientSize = new System.Drawing.Size(224, 120);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			AddButton("Check && Repair", delegate
			{
				using (SystemChecks checks = new SystemChecks())
					checks.ShowDialog(this);
			});
			AddButton("Disk Permissions", delegate
			{
				using (DiskPermissions permissions = new DiskPermissions())
					permissions.ShowDialog(this);
			});
			AddButton("Change IP Addresses", delegate
			{
				try
				{
					using (ReconfigureIP reconfigure = new ReconfigureIP())
						reconfigure.ShowDialog(this);
				}
				catch (Exception e)
				{
					psaobsolete.ErrorDialog.Show(e.Message, "Error");
				}
			});
		}

		private void AddButton(string text, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(12, 12 + 36 * this.Controls.Count, 200, 28);
			button.Click += click;
			this.Controls.Add(button);
		}
	}
}
