using System;
using System.Runtime.InteropServices;
using System.Threading;
using psaobsolete;

namespace SpamAssassin
{
	class Spamd
	{
		[DllImport("kernel32.dll")] 
		static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, 
			bool bInitialState, string lpName);

		/// <summary>
		/// The same named event is signalled for start, stop and restart.
		/// </summary>
		public static void Restart()
		{
			SetEvent("39051b3a-84bd-4dd3-a64c-cbce5b7a648e");
		}

		public static void SetEvent(string name)
		{
			// Mono has no named kernel events: here spamd is Debian's, and the signal is a SIGHUP
			// (reload) to the spamd whose pid file HKLM\SOFTWARE\Stand-ins\Spamd (PidFile) names.
			if (System.IO.Path.DirectorySeparatorChar == '/')
			{
				string pidFile = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Stand-ins\Spamd", "PidFile", null);
				if (pidFile != null && System.IO.File.Exists(pidFile))
					System.Diagnostics.Process.Start("kill", "-HUP " + System.IO.File.ReadAllText(pidFile).Trim()).WaitForExit();
				return;
			}
			// The handle the wait handle created is closed and replaced by the named event, so Set
			// signals that named event.
			using (AutoResetEvent reset = new AutoResetEvent(false))
			{
				reset.Close();
				// An auto-reset event created already signalled; when the event exists already,
				// this opens it, and Set signals it again.
				reset.Handle = Spamd.CreateEvent(IntPtr.Zero, false, true, name);
				reset.Set();
			}
		}
	}
}
