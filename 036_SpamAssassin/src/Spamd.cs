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
