/*
 * Runs mailmng.exe with --reconfigure-dns-servers as a one-step progress operation under a wait
 * cursor, returning true when the call completes and false after logging and showing any
 * exception.
 */
namespace reconfigurator
{
    using System;
    using System.Windows.Forms;

    [ZalnotorCheck("Zalnotor Mail server", "Fixes mail names resolving.")]
    class CheckMailServer: IZalnotorCheck
    {
        SystemChecks parent;
        bool readOnly;
        
        public CheckMailServer(SystemChecks form)
        {
            this.parent = form;
        }

		public bool ReadOnly
		{
			get
			{
				return readOnly;
			}
			set
			{
				readOnly = value;
			}
		}

		public bool Run()
		{
			try
			{
                this.parent.Cursor = Cursors.WaitCursor;
                try
                {
                    this.parent.StartProgress(1);
                    this.parent.Progress(1);
                    Utility.execUtil("mailmng.exe", "--reconfigure-dns-servers", false);
                    return true;
                }
                finally
                {
                    // The inner finally resets progress and the cursor before the outer catch
                    // reports the error, so the form is restored on both paths.
                    this.parent.EndProgress();
                    this.parent.Cursor = Cursors.Default;
                }
			}
			catch (Exception ex)
			{
				try
				{
					Reconfigurator.AddToLog(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
				}
				catch
				{
				}
				this.parent.AddMessage(SystemChecks.MessageType.Error, ex.Message);
			}
            return false;
		}
	}
}
