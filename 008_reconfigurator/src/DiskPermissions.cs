/*
 * Shows the machine's logical disks in a checkable list and applies fixed disk security to the
 * ones the user picks. On load, OnLoad runs on a thread-pool thread through a delegate BeginInvoke
 * and builds the rows, which it adds on the UI thread. LoadComplete then enables the buttons. Set
 * walks the chosen disks. For each one, Execute starts SetDiskSecurity on a worker, then polls
 * every 200 ms on the UI thread, showing a time estimate and pumping messages. The Windows system
 * disk also gets ApplySecurity.exe run on System32. Cancelling sets a flag that the loops and the
 * DiskSecurity callbacks read, and every failure message goes into Errors.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;

using psaobsolete;

namespace reconfigurator
{
	public class DiskPermissions : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ImageList      buttonImageList;
		private System.ComponentModel.IContainer    components;
		/// <summary>
		/// When true, loading adds no rows and Execute calls SetDiskSecurity directly, with no
		/// worker and no progress display.
		/// </summary>
		private bool                                _noGUI = false;

		#region Properties
		public bool NoGUI
		{
			get
			{
				return _noGUI;
			}

			set
			{
				_noGUI = value;
			}
		}

		/// <summary>
		/// Enumerates LogicalDisk.GetInstances only on the first get. Setting null makes the next
		/// get enumerate again.
		/// </summary>
		public ArrayList Disks
		{
			get
			{
				if (_disks == null)
				{
					_disks = new ArrayList();
					LogicalDisk.LogicalDiskCollection disks = LogicalDisk.GetInstances();
					foreach (LogicalDisk disk in disks)
						_disks.Add(disk);
				}
				return _disks;
			}

			set
			{
				_disks = value;
			}
		}
		#endregion

		public DiskPermissions()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            // These callbacks let the canceled flag stop a running DiskSecurity scan.
            diskSecurity.Error += onDiskSecurityError;
            diskSecurity.Item += onDiskSecurityItem;
            diskSecurity.WrongSecurity += onDiskSecurityWrongSecurity;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DiskPermissions));
			this.store = new System.Windows.Forms.Button();
			this.buttonImageList = new System.Windows.Forms.ImageList(this.components);
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.cancel = new System.Windows.Forms.Button();
			this.driveList = new System.Windows.Forms.ListView();
			this.volume = new System.Windows.Forms.ColumnHeader();
			this.type = new System.Windows.Forms.ColumnHeader();
			this.fileSystem = new System.Windows.Forms.ColumnHeader();
			this.capacity = new System.Windows.Forms.ColumnHeader();
			this.freeSpace = new System.Windows.Forms.ColumnHeader();
			this.groupBox = new System.Windows.Forms.GroupBox();
			this.progressText = new System.Windows.Forms.Label();
			this.groupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// store
			// 
			this.store.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.store.Enabled = false;
			this.store.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.store.ImageIndex = 1;
			this.store.ImageList = this.buttonImageList;
			this.store.Location = new System.Drawing.Point(416, 256);
			this.store.Name = "store";
			this.store.Size = new System.Drawing.Size(80, 23);
			this.store.TabIndex = 4;
			this.store.Text = "  Set";
			this.store.Click += new System.EventHandler(this.store_Click);
			// 
			// buttonImageList
			// 
			this.buttonImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.buttonImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer) (resources.GetObject("buttonImageList.ImageStream")));
			this.buttonImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// imageList
			// 
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer) (resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// cancel
			// 
			this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Enabled = false;
			this.cancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.cancel.ImageIndex = 0;
			this.cancel.ImageList = this.buttonImageList;
			this.cancel.Location = new System.Drawing.Point(328, 256);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(80, 23);
			this.cancel.TabIndex = 6;
			this.cancel.Text = "  Back";
			this.cancel.Click += new System.EventHandler(this.cancel_Click);
			// 
			// driveList
			// 
			this.driveList.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.driveList.CheckBoxes = true;
			this.driveList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.volume,
            this.type,
            this.fileSystem,
            this.capacity,
            this.freeSpace});
			this.driveList.FullRowSelect = true;
			this.driveList.GridLines = true;
			this.driveList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.driveList.Location = new System.Drawing.Point(8, 16);
			this.driveList.MultiSelect = false;
			this.driveList.Name = "driveList";
			this.driveList.Size = new System.Drawing.Size(472, 208);
			this.driveList.SmallImageList = this.imageList;
			this.driveList.TabIndex = 0;
			this.driveList.View = System.Windows.Forms.View.Details;
			this.driveList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.driveList_ItemCheck);
			// 
			// volume
			// 
			this.volume.Text = "Volume";
			this.volume.Width = 70;
			// 
			// type
			// 
			this.type.Text = "Type";
			this.type.Width = 100;
			// 
			// fileSystem
			// 
			this.fileSystem.Text = "File System";
			this.fileSystem.Width = 70;
			// 
			// capacity
			// 
			this.capacity.Text = "Capacity";
			// 
			// freeSpace
			// 
			this.freeSpace.Text = "Free Space";
			this.freeSpace.Width = 86;
			// 
			// groupBox
			// 
			this.groupBox.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.driveList});
			this.groupBox.Location = new System.Drawing.Point(8, 8);
			this.groupBox.Name = "groupBox";
			this.groupBox.Size = new System.Drawing.Size(488, 232);
			this.groupBox.TabIndex = 5;
			this.groupBox.TabStop = false;
			this.groupBox.Text = "Choose items below to set security permissions and click Set.";
			// 
			// progressText
			// 
			this.progressText.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.progressText.Location = new System.Drawing.Point(8, 248);
			this.progressText.Name = "progressText";
			this.progressText.Size = new System.Drawing.Size(312, 40);
			this.progressText.TabIndex = 8;
			this.progressText.Visible = false;
			// 
			// DiskPermissions
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(504, 293);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.progressText,
            this.groupBox,
            this.cancel,
            this.store});
			this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(512, 320);
			this.Name = "DiskPermissions";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Disk Permissions";
			this.Load += new System.EventHandler(this.DiscPermissions_Load);
			this.groupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Divides by 1024 (integer, truncating) until the value is below 1024. For 5368709120 that
		/// gives 5242880, then 5120, then 5, so "5 Gb". Values past the Tb step stay in Tb.
		/// </summary>
		private string FormatSize(ulong size)
		{
			string[] sizeUnits = {" B", " Kb", " Mb", " Gb", " Tb"};
			for (int i = 0; i < sizeUnits.Length - 1; ++i)
			{
				if (1024 > size)
					return size.ToString() + sizeUnits[i];
				size /= 1024;
			}
			return size.ToString() + sizeUnits[sizeUnits.Length - 1];
		}

		/// <summary>
		/// This runs on a thread-pool thread through BeginInvoke, and it fills the list on the UI thread.
		/// </summary>
		private void OnLoad()
		{
			if (!NoGUI)
			{
				ArrayList	disksList = new ArrayList();
				foreach (LogicalDisk disk in Disks)
				{
					// The foreach continue drops disks with no drive type or size, and those of
					// unknown, no-root or any unlisted type.
					if ((!disk.IsDriveTypeNull) && (!disk.IsSizeNull))
					{
						string type = "Unavailable";
						switch (disk.DriveType)
						{
						case LogicalDisk.DriveTypeValues.Unknown:
						case LogicalDisk.DriveTypeValues.No_Root_Directory:
							continue;
						case LogicalDisk.DriveTypeValues.Removable_Disk:
							type = "Removable Disk";
							break;
						case LogicalDisk.DriveTypeValues.Local_Disk:
							type = "Local Disk";
							break;
						case LogicalDisk.DriveTypeValues.Network_Drive:
							type = "Network Drive";
							break;
						case LogicalDisk.DriveTypeValues.Compact_Disc:
							type = "Compact Disc";
							break;
						case LogicalDisk.DriveTypeValues.RAM_Disk:
							type = "RAM Disk";
							break;
						default:
							continue;
						}

						string fileSystem = disk.FileSystem;
						// Disks whose FileSystem is null get no row.
						if (fileSystem != null)
						{
							string	size = FormatSize(disk.Size);
							string	freeSpace = FormatSize(disk.FreeSpace);
							ListViewItem item = new ListViewItem(new string[] {disk.Name, type, fileSystem, size, freeSpace});
							item.Tag = disk;
							item.ImageIndex = 0;
							// Each row starts checked, with its LogicalDisk kept in Tag for
							// GetChecked.
							item.Checked = true;
							disksList.Add(item);
						}
					}			
				}
				// Rows are built off the UI thread, then added in one synchronous Invoke.
				driveList.Invoke((MethodInvoker) delegate
				{
					driveList.Items.AddRange((ListViewItem[]) disksList.ToArray(typeof(ListViewItem)));
				});
			}
		}

		private delegate void LoadDelegate();

		/// <summary>
		/// This callback runs on the worker thread, not on the UI thread, so it enables the buttons
		/// on the UI thread.
		/// </summary>
		[OneWay]
		private void LoadComplete(IAsyncResult ar)
		{
			// AsyncResult.AsyncDelegate returns the delegate that BeginInvoke was called on, so
			// EndInvoke can be called on it.
			LoadDelegate caller = (LoadDelegate) ((AsyncResult) ar).AsyncDelegate;
			try
			{
				caller.EndInvoke(ar);
			}
			catch (Exception ex)
			{
				Errors.Add(ex.Message);
			}
			// EndInvoke rethrows any exception from OnLoad; it is recorded in Errors and the
			// buttons are still enabled.
			if (!NoGUI)
			{
				BeginInvoke((MethodInvoker) delegate
				{
					cancel.Enabled = true;
					store.Enabled = true;
					Cursor = Cursors.Default;
				});
			}
		}

		private void DiscPermissions_Load(object sender, EventArgs e)
		{
			if (!NoGUI)
			{
				LoadDelegate onloaded = new LoadDelegate(OnLoad);
				AsyncCallback callback = new AsyncCallback(LoadComplete);
				object state = new object();
				// Both buttons stay disabled from InitializeComponent until LoadComplete enables
				// them.
				IAsyncResult ar = onloaded.BeginInvoke(callback, state);
				Cursor = Cursors.WaitCursor;
			}
		}

		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.Button store;
		private System.Windows.Forms.ListView driveList;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.ColumnHeader volume;
		private System.Windows.Forms.ColumnHeader type;
		private System.Windows.Forms.ColumnHeader fileSystem;
		private System.Windows.Forms.ColumnHeader capacity;
		private System.Windows.Forms.ColumnHeader freeSpace;
		private System.Windows.Forms.GroupBox groupBox;
		private System.Windows.Forms.Label progressText;
		private DiskSecurity diskSecurity = new DiskSecurity();

		/// <summary>
		/// canceled becomes true only after the user confirms in cancel_Click. started is set by
		/// store_Click and makes Cancel ask before cancelling.
		/// </summary>
		private bool canceled;
		private bool started;

		public bool Canceled
		{
			get
			{
				return canceled;
			}
		}

		#region Error
		private ArrayList _errors = new ArrayList();

		/// <summary>
		/// Messages from loading, the workers and each disk step pile up here for ShowErrors.
		/// </summary>
		public ArrayList Errors
		{
			get
			{
				return _errors;
			}

			set
			{
				_errors = value;
			}
		}
		#endregion

		private delegate void ProgressDelegate(string name, bool restore);
		/// <summary>
		/// Runs on a thread-pool thread. It catches every exception itself, so EndInvoke in
		/// ProgressComplete has nothing to rethrow.
		/// </summary>
		private void Progress(string name, bool restore)
		{
			try
			{
				SetDiskSecurity(name, restore);
			}
			catch (Exception ex)
			{
				Errors.Add(ex.Message);
			}
		}

		[OneWay]
		private void ProgressComplete(IAsyncResult ar)
		{
			ProgressDelegate caller = (ProgressDelegate) ((AsyncResult) ar).AsyncDelegate;
			caller.EndInvoke(ar);
		}

		/// <summary>
		/// Shows remainingTimeout minus time, clamped at zero, as mm:ss. For example, 320 and 61.2
		/// give 258 seconds, shown as "04:18".
		/// </summary>
		private string FormatText(string name, double time, double remainingTimeout)
		{
			int restTime = (int) (remainingTimeout - time);
			if (0 > restTime)
				restTime = 0;
			int min = restTime / 60;
			int sec = restTime % 60;
			return string.Format("Disk {0}. Time remaining: {1:00}:{2:00}", name, min, sec);
		}

		private void Execute(LogicalDisk disk, bool restore)
		{
			try
			{
				if (!NoGUI)
				{
					ProgressDelegate caller = new ProgressDelegate(Progress);
					AsyncCallback cb = new AsyncCallback(ProgressComplete);
					object state = new object();
					// The estimate is 960 seconds for each 2.147483648e+10 bytes in use. A disk
					// with half that used gets 480.
					double timeout = 960;
					if (!disk.IsSizeNull)
						timeout *= (disk.Size - disk.FreeSpace) / 2.147483648e+10;
					IAsyncResult ar = caller.BeginInvoke(disk.Name, restore, cb, state);
					// For a timeout of 480: the first loop runs up to 120 s, and the countdown
					// starts from 160.
					double halfTimeout = timeout / 4;
					double time = 0;
					double timeForShow = 0;
					double remainingTimeout = timeout / 3;
					bool done = false;
					progressText.Visible = true;
					// Each 200 ms wait is followed by DoEvents, so the Cancel button can be
					// clicked. Once the worker finishes, time jumps to the limit and the label
					// shows 00:00.
					while (time < halfTimeout && !Canceled)
					{
						done = ar.AsyncWaitHandle.WaitOne(200, false);
						timeForShow += 0.2;
						if (!done)
							time += 0.2; 
						else
							time = halfTimeout;
						progressText.Text = FormatText(disk.Name, done? remainingTimeout : timeForShow, remainingTimeout);
						Application.DoEvents();
					}
					// If the user cancels in the first loop, the later waits are skipped and
					// Execute goes on without waiting for the worker. Otherwise it waits out the
					// rest of the timeout, then waits with no limit until the worker is done.
					if (!done && !Canceled)
					{
						time = 0;
						timeout -= halfTimeout;
						while (time < timeout)
						{
							done = ar.AsyncWaitHandle.WaitOne(200, false);
							timeForShow += 0.2;
							if (!done)
								time += 0.2; 
							else
								time = timeout;
							progressText.Text = FormatText(disk.Name, done? remainingTimeout : timeForShow, remainingTimeout);
							Application.DoEvents();
						}
						while (!done)
						{
							done = ar.AsyncWaitHandle.WaitOne(200, false);
							timeForShow += 0.2;
							progressText.Text = FormatText(disk.Name, done? remainingTimeout : timeForShow, remainingTimeout);
							Application.DoEvents();
						}
					}
					// Keeps 00:00 on screen for about 750 ms before hiding the label.
					for (int i = 0; i < 5; i++)
					{
						Thread.Sleep(150);
						progressText.Text = FormatText(disk.Name, remainingTimeout, remainingTimeout);
						Application.DoEvents();
					}
					progressText.Visible = false;
				}
				else
					SetDiskSecurity(disk.Name, restore);
			}
			catch (Exception ex)
			{
				Errors.Add(ex.Message);
			}
		}

		private void SetDiskSecurity(string disk, bool restore)
		{			
			// A name ending in ':' gets a backslash, so "C:" becomes the root path "C:\".
			diskSecurity.CheckDiskSecurity(disk + (':' == disk[disk.Length - 1] ? "\\" : ""), CheckFlags.Fix);
		}

		private ArrayList _disks;

		public void Revert()
		{
			Revert(Disks);
		}

		/// <summary>
		/// Stops at the first disk reached after cancelling. Each disk's failure is recorded, and
		/// the loop goes on.
		/// </summary>
		private void Revert(ArrayList disks)
		{
			foreach (LogicalDisk disk in disks)
			{
				if (Canceled)
					break;
				try
				{
					Execute(disk, true);
				}
				catch (Exception ex)
				{
					Errors.Add(ex.Message);
				}
			}
		}

		public void Set()
		{
			Set(Disks);
		}

		private void Set(ArrayList disks)
		{
			string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			// Mono has none (""): then it is SystemRoot from the registry, as 002 takes it.
			if (windows == "")
				windows = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "SystemRoot", null) ?? "";
			// The Windows root is trimmed to a form such as "C:" so it can match LogicalDisk.Name;
			// a Unix root ("/") stays.
			string windowsRoot = Path.GetPathRoot(windows);
			// "C:\" becomes "C:", matching LogicalDisk.Name. A one-character root such as "/"
			// stays as it is.
			if (windowsRoot.Length > 1)
				windowsRoot = windowsRoot.TrimEnd('\\').TrimEnd('/');
			foreach (LogicalDisk disk in disks)
			{
				if (!Canceled)
				{
					try
					{
						Execute(disk, false);
						// Only the disk whose name equals the trimmed system root gets
						// ApplySecurity, and only after its own Execute.
						if (disk.Name == windowsRoot)
							Utility.execUtil("ApplySecurity.exe", "--apply-to-directory --directory=\"" + Path.Combine(windows, "System32") + "\"", true);
					}
					catch (Exception ex)
					{
						Errors.Add(ex.Message);
					}
				}
				else
					break;
			}
		}

		/// <summary>
		/// Returns the LogicalDisk tags of the checked rows. Once cancelled, it returns an empty
		/// list.
		/// </summary>
		private ArrayList GetChecked()
		{
			ArrayList result = new ArrayList();
			foreach (ListViewItem item in driveList.Items)
			{
				if (!Canceled && item.Checked)
					result.Add(item.Tag);
			}
			return result;
		}

		private void ShowErrors()
		{
			if (0 < Errors.Count)
			{
				StringBuilder joinedErrs = new StringBuilder();
				foreach (string err in Errors)
				{
					if (0 < joinedErrs.Length)
						joinedErrs.Append(Environment.NewLine);
					joinedErrs.Append(err);
				}
				ErrorDialog.Show(joinedErrs.ToString(), "Error");
			}
		}

		/// <summary>
		/// Set runs on the UI thread; the window keeps responding only through the DoEvents calls
		/// in Execute. Setting DialogResult afterwards closes the form when it was shown as a
		/// dialog.
		/// </summary>
		private void store_Click(object sender, EventArgs e)
		{
			store.Enabled = false;
			cancel.Text  = "  Cancel";
			started = true;
			Set(GetChecked());
			ShowErrors();
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// DialogResult becomes Retry whatever the answer. If Set is still running, store_Click
		/// later overwrites it with OK.
		/// </summary>
		private void cancel_Click(object sender, EventArgs e)
		{
			if (started) {
				DialogResult dr = MessageBox.Show("Do You want to cancel?", "Warning!", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
				if (DialogResult.Yes == dr) {
					canceled = true;
					cancel.Enabled = false;
				}
			}
			DialogResult = DialogResult.Retry;
		}

		/// <summary>
		/// Set follows only the new state of the row just toggled. For example, unchecking one of
		/// two checked rows disables it.
		/// </summary>
		private void driveList_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			bool isChecked = CheckState.Checked == e.NewValue;
			store.Enabled = isChecked;
		}

        /// <summary>
        /// Returning Stop after cancellation ends the DiskSecurity scan early.
        /// </summary>
        private CallbackResult onDiskSecurityError(psaobsolete.ErrorType type, string path, string errorDetails, bool logOnly)
        {
            if (Canceled)
                return CallbackResult.Stop;
            return CallbackResult.Continue;
        }

        private CallbackResult onDiskSecurityItem(string path, bool isDir)
        {
            if (Canceled)
                return CallbackResult.Stop;
            return CallbackResult.Continue;
        }

        /// <summary>
        /// Shows each path reported with wrong security, and stops the scan once cancelled.
        /// </summary>
        private CallbackResult onDiskSecurityWrongSecurity(string path, bool isDir)
        {
            // This may be called on the worker thread, so the label is written on the UI thread.
            if (progressText.InvokeRequired)
                progressText.BeginInvoke((MethodInvoker) delegate { progressText.Text = path; });
            else
            {
                progressText.Text = path;
                System.Windows.Forms.Application.DoEvents();
            }
            if (Canceled)
                return CallbackResult.Stop;
            return CallbackResult.Continue;
        }
    }

}
