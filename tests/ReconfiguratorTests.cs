/*
 * Runs the reconfigurator's checks, disk permissions and service splash window without showing
 * them, against rows seeded with SQL and files under the vhosts folder. Check builds a
 * SystemChecks in NoGUI mode for the named tasks and returns its messages, and Report flattens
 * these into text for substring assertions. Tool calls are verified by taking the length of
 * var/tools.log before acting and searching only the text appended after it. Seeded rows and
 * folders are removed in finally blocks, and PanelService stops the panel service so that later
 * tests begin with it stopped.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using PsaFactory;
using reconfigurator;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The reconfigurator's checks through Check &amp; Repair's own path without a window, on a site
	/// laid out in the checkout's vhosts folder and database, and its service splash on the
	/// services' stand-in (the panel's service, registered by stubs/setup under the name 008 gives it).
	/// </summary>
	public class ReconfiguratorTests
	{
		/// <summary>
		/// Runs only the named tasks through RunCheckNoGUI and returns their messages, which are
		/// read inside the using block before the checks object is disposed.
		/// </summary>
		static SystemChecks.Message[] Check(params string[] tasks)
		{
			var list = new StringCollection();
			list.AddRange(tasks);
			using (var checks = new SystemChecks(SystemChecks.State.All | SystemChecks.State.NoGUI, list, false))
			{
				checks.RunCheckNoGUI();
				return checks.Messages;
			}
		}

		/// <summary>
		/// One line per message as "Type: Text", so a test can assert on a substring of any
		/// message.
		/// </summary>
		static string Report(SystemChecks.Message[] messages) =>
			string.Join("\n", Array.ConvertAll(messages, m => m.Type + ": " + m.Text));

		/// <summary>
		/// Empty when the log doesn't exist yet, so a starting offset of 0 still lets
		/// Substring(logged) return everything written afterwards.
		/// </summary>
		static string ToolsLog => File.Exists(Path.Combine(Programs.Bin, "..", "var", "tools.log")) ? File.ReadAllText(Path.Combine(Programs.Bin, "..", "var", "tools.log")) : "";

		/// <summary>
		/// The command is wrapped in single quotes for sh -c, so it must not contain one itself;
		/// the output is trimmed so that stat results such as "nobody" or "664" compare exactly.
		/// </summary>
		static string Sh(string command)
		{
			using (var p = Process.Start(new ProcessStartInfo("sh", "-c '" + command + "'") { UseShellExecute = false, RedirectStandardOutput = true }))
				return p.StandardOutput.ReadToEnd().Trim();
		}

		/// <summary>
		/// The service name comes from the PanelService registry value. Only a stop is acted on,
		/// and only when the service is Running; null or any other status just reads the current
		/// one.
		/// </summary>
		static ServiceControllerStatus PanelService(ServiceControllerStatus? set = null)
		{
			using (var service = new ServiceController((string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Stand-ins\Services").GetValue("PanelService")))
			{
				if (set == ServiceControllerStatus.Stopped && service.Status == ServiceControllerStatus.Running)
					service.Stop();
				return service.Status;
			}
		}

		[Fact]
		public void AppVaultRemovesOnlyTheOrphanRepositoryRows()
		{
			var db = Psafactory.psa.db;
			// A random id from 100000 to 899999 names every seeded row. Repository rows id and id
			// + 1 are added, but only id has a Templates row, so id + 1 is the orphan.
			int id = new Random().Next(100000, 900000);
			db.execute("INSERT INTO Templates (id) VALUES ('?')", id);
			db.execute("INSERT INTO Repository (rep_id, component_id) VALUES ('?', '?'), ('?', '?')", id, id, id + 1, id + 1);
			try
			{
				Check("AppVault");
				using (var rows = db.query("SELECT rep_id FROM Repository WHERE rep_id IN ('?', '?')", id, id + 1))
				{
					// Exactly one row must remain, and it must be id.
					Assert.True(rows.next());
					Assert.Equal(id.ToString(), rows[0]);
					Assert.False(rows.next());
				}
			}
			finally
			{
				db.execute("DELETE FROM Repository WHERE rep_id IN ('?', '?')", id, id + 1);
				db.execute("DELETE FROM Templates WHERE id='?'", id);
			}
		}

		/// <summary>
		/// A site of the account nobody: a file of root's in its httpdocs gets the site's owner, and
		/// a file that anyone may write is set right by File Security and Virtual Hosts Security.
		/// </summary>
		[Fact]
		public void SiteChecksFixOwnerAndSecurity()
		{
			var db = Psafactory.psa.db;
			int id = new Random().Next(100000, 900000);
			// The site folder is created under the folder read as HTTPD_VHOSTS_D, with a page in
			// httpdocs and a second file beside it.
			string name = "site" + id + ".test";
			string site = Path.Combine(new psaobsolete.psa()["HTTPD_VHOSTS_D"], name);
			Directory.CreateDirectory(Path.Combine(site, "httpdocs"));
			string page = Path.Combine(site, "httpdocs", "index.html");
			File.WriteAllText(page, "");
			string open = Path.Combine(site, "open.txt");
			File.WriteAllText(open, "");
			// These three rows share one id, which ties the domain to the system user nobody
			// through hosting.
			db.execute("INSERT INTO domains (id, name, htype, webspace_id) VALUES ('?', '?', 'vrt_hst', 0)", id, name);
			db.execute("INSERT INTO sys_users (id, login) VALUES ('?', 'nobody')", id);
			db.execute("INSERT INTO hosting (dom_id, sys_user_id) VALUES ('?', '?')", id, id);
			try
			{
				string report = Report(Check("Ownership"));
				Assert.Contains(page + ": check quota failed. Owner of file is root.", report);
				Assert.Equal("nobody", Sh("stat -c %U " + page));

				foreach (string task in new[] { "FileSecurity", "VirtualHostsSecurity" })
				{
					// Each task is given a world-writable file again, so each one must fix it by
					// itself: 666 must end as 664.
					Sh("chmod 666 " + open);
					report = Report(Check(task));
					Assert.Equal("664", Sh("stat -c %a " + open));
				}
				// report holds only the last task's messages, so this message is checked for
				// VirtualHostsSecurity alone.
				Assert.Contains("has found and fixed permissions problems on " + open, report);
			}
			finally
			{
				// Rows are deleted in the reverse order of their insertion.
				db.execute("DELETE FROM hosting WHERE dom_id='?'", id);
				db.execute("DELETE FROM sys_users WHERE id='?'", id);
				db.execute("DELETE FROM domains WHERE id='?'", id);
				Directory.Delete(site, true);
			}
		}

		[Fact]
		public void ServicesStartsTheStoppedPanelServiceAndConfiguresTheWebsite()
		{
			// Starting from a stopped service is what gives the Services check something to start.
			PanelService(ServiceControllerStatus.Stopped);
			int logged = ToolsLog.Length;
			try
			{
				string report = Report(Check("Services"));
				Assert.DoesNotContain("Error", report);
				Assert.Equal(ServiceControllerStatus.Running, PanelService());
				Assert.Contains("websrvmng.exe --configure-zalnotor-website", ToolsLog.Substring(logged));
			}
			finally
			{
				PanelService(ServiceControllerStatus.Stopped);
			}
		}

		[Fact]
		public void ClipboardSavedBeforeTheReportComesBackWithAllItsFormats()
		{
			// A custom format beside the text shows that the restore keeps more than text; true
			// keeps the data on the clipboard after the process exits.
			var data = new DataObject();
			data.SetData(DataFormats.Text, "user's text");
			data.SetData("Custom", "user's own");
			Clipboard.SetDataObject(data, true);
			using (var checks = new SystemChecks())
			{
				// The clipboard is saved and then overwritten by SetText before it is restored, so
				// both formats must come back.
				var saved = checks.GetClipboardData();
				Clipboard.SetText("report icon");
				checks.SetClipboardData(saved);
			}
			Assert.Equal("user's text", Clipboard.GetData(DataFormats.Text));
			Assert.Equal("user's own", Clipboard.GetData("Custom"));
		}

		/// <summary>
		/// The machine's disks (here its root folder) are set, and ApplySecurity is given the
		/// System32 folder of SystemRoot, on the disk that holds it.
		/// </summary>
		[Fact]
		public void DiskPermissionsSetsTheDisksAndSystem32()
		{
			int logged = ToolsLog.Length;
			using (var permissions = new DiskPermissions { NoGUI = true })
			{
				permissions.Set();
				Assert.Empty(permissions.Errors);
			}
			// The expected directory is System32 under the checkout's var/windows folder, made
			// absolute by GetFullPath.
			Assert.Contains("ApplySecurity.exe --apply-to-directory --directory=" + Path.Combine(Path.GetFullPath(Path.Combine(Programs.Bin, "..", "var", "windows")), "System32"), ToolsLog.Substring(logged));
		}

		[Fact]
		public void SplashStartsThePanelServiceAndStopsItWhenShownAgain()
		{
			// Each ShowDialog toggles the service: the first call starts the stopped service, the
			// second stops it, and both must return OK.
			PanelService(ServiceControllerStatus.Stopped);
			using (var splash = new ServicesCtrlSplashScr())
			{
				Assert.Equal(DialogResult.OK, splash.ShowDialog());
				Assert.Equal(ServiceControllerStatus.Running, PanelService());
				Assert.Equal(DialogResult.OK, splash.ShowDialog());
				Assert.Equal(ServiceControllerStatus.Stopped, PanelService());
			}
		}
	}
}
