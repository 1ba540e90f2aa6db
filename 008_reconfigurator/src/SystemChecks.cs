/*
 * Builds and runs a set of system check objects (IZalnotorCheck), either in a checkbox list on
 * this form or headless when State.NoGUI is set. In GUI mode, Load runs LoadTasks on a background
 * delegate, and LoadComplete returns to the UI thread to enable the buttons and, with State.Run,
 * start the timer. The Check button or the timer then calls executeTasks, and the collected
 * messages are shown as a report with icons pasted through the clipboard, which is saved and
 * restored around it. In NoGUI mode, checked tasks go into m_taskObjs and run in sequence. Static
 * helpers find MySQL, Mail Enable and BIND install folders from the registry or service image
 * paths, and HostInfoList builds per-domain and per-web-user entries from the database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Security.Principal;
using System.ServiceProcess;
using System.Timers;
using System.Windows.Forms;

using Microsoft.Win32;

using psacommon;
using psaobsolete;

namespace reconfigurator
{
	/// <summary>
	/// Summary description for SystemChecks.
	/// </summary>
	public class SystemChecks : System.Windows.Forms.Form
	{
		/// <summary>
		/// Flags are combined. All or Permissions selects which checks LoadTasks adds, ReadOnly is
		/// pushed to every check, and Run makes runByTimer start the timer. NoGUI (bit 28) switches
		/// to the headless path, NoCancel disables Cancel when the timer fires, and CloseOnEnd sets
		/// DialogResult after a GUI run.
		/// </summary>
		[Flags]
		public enum State
		{
			None = 0,
			All = 1,
			Permissions = 2,
			ReadOnly = 4,
			Run = 8,
			NoGUI = (int)(1 << 28),
			NoCancel = 16,
			CloseOnEnd = 32
		}

		/// <summary>
		/// The type picks the report icon in check_Click (Information 4, Exclamation 3, Error 2),
		/// and AddMessage also writes Error messages to the log.
		/// </summary>
		public enum MessageType
		{
			Information,
			Exclamation,
			Error
		};

		public class Message
		{
			private MessageType type;
			private string text = "";

			public Message(MessageType _type, string msg)
			{
				type = _type;
				text = msg;
			}

			public MessageType Type
			{
				get { return type;}
			}
			public string Text
			{
				get { return text;}
			}
		}

		/// <summary>
		/// canceled is set only by a confirmed Cancel click; executeTasks reads it between items.
		/// started makes Cancel ask for confirmation, and checkComplete makes the next Check click
		/// close the form.
		/// </summary>
		private bool canceled = false;
		private bool started = false;
		private bool checkComplete = false;
		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.ImageList buttonImageList;
		private System.Windows.Forms.ListView checksList;
		private System.Windows.Forms.ImageList listImageList;
		private System.Windows.Forms.Button check;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ProgressBar subProgressBar;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Timers.Timer timer1;
		private System.Windows.Forms.TextBox progressText;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// m_tasks holds the caller's task names, and null selects the default set. m_taskObjs is
		/// filled only in NoGUI mode. m_TimerElapsed keeps the timer from running the checks more
		/// than once.
		/// </summary>
		private StringCollection m_tasks;
		protected bool m_bAll;
		protected State m_state;
		private System.Windows.Forms.Label label1;
		protected ArrayList m_taskObjs;
		protected bool m_TimerElapsed;

		public SystemChecks() : this(null, false, State.None) {}

		/// <summary>
		/// Always ORs in State.All, so LoadTasks takes the full-list branch whatever flags the
		/// caller passes.
		/// </summary>
		public SystemChecks(StringCollection tasks, bool bAll, State check)  
			: this(State.All|check, tasks, bAll) {}


		/// <summary>
		/// -1 means "not measured yet". The ProgressText setter computes it lazily, and
		/// progressText_SizeChanged resets it.
		/// </summary>
		private int progressMaximumTextLength = -1;
		private Progress progress = new Progress();
		private Progress subprogress = new Progress();

		protected ArrayList messages = new ArrayList();

		/// <summary>
		/// The Progress wrappers are bound only after InitializeComponent, because the two bars are
		/// created there.
		/// </summary>
		public SystemChecks(State check, StringCollection tasks, bool bAll)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_tasks = tasks;
			m_bAll = bAll;
			m_state = check;
			m_taskObjs = new ArrayList();
			
			progress.ProgressBar = progressBar;
			subprogress.ProgressBar = subProgressBar;
		}

		///<summary>
		///Выполнить добавленые реквизиты проверки
		///</summary>
		public void Run()
		{
			// Run and RunCheckNoGUI both just call executeTasks; the NoGUI flag, not the entry
			// point, decides which path runs.
			executeTasks();
		}

		///<summary>
		///Выполнить добавленные реквизиты проверки без отображения формы
		///</summary>
		public void RunCheckNoGUI()
		{
			executeTasks();
		}

		/// <summary>
		/// In GUI mode each check becomes a list item whose Tag holds the object, and executeTasks
		/// later reads it back from there. In NoGUI mode, unchecked objects are dropped. ReadOnly
		/// is set in both modes.
		/// </summary>
		internal void AddCheck(IZalnotorCheck obj, bool bChecked)
		{
			if( isGuiMode() ) 
			{
				// Each check type must carry an ZalnotorCheckAttribute. Otherwise indexing [0]
				// throws.
				ZalnotorCheckAttribute att = (ZalnotorCheckAttribute )obj.GetType().GetCustomAttributes(typeof( ZalnotorCheckAttribute), true)[0];
				ListViewItem item = new ListViewItem(new String[] {att.Title, att.Description});

				item.Tag = obj;
				item.Checked = bChecked;
				// The tasks are loaded on a thread-pool thread, so the item is added on the UI thread.
				checksList.Invoke((MethodInvoker) delegate { checksList.Items.Add(item); });
			}
			else if(bChecked)
			{
				m_taskObjs.Add(obj);
			}

			obj.ReadOnly = ((m_state & State.ReadOnly) != 0); 
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SystemChecks));
			this.cancel = new System.Windows.Forms.Button();
			this.buttonImageList = new System.Windows.Forms.ImageList(this.components);
			this.checksList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.listImageList = new System.Windows.Forms.ImageList(this.components);
			this.check = new System.Windows.Forms.Button();
			this.subProgressBar = new System.Windows.Forms.ProgressBar();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.timer1 = new System.Timers.Timer();
			this.progressText = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
			this.SuspendLayout();
			// 
			// cancel
			// 
			this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Enabled = false;
			this.cancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.cancel.ImageIndex = 2;
			this.cancel.ImageList = this.buttonImageList;
			this.cancel.Location = new System.Drawing.Point(272, 264);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(80, 23);
			this.cancel.TabIndex = 1;
			this.cancel.Text = "  Back";
			this.cancel.Click += new System.EventHandler(this.cancel_Click);
			// 
			// buttonImageList
			// 
			this.buttonImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.buttonImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("buttonImageList.ImageStream")));
			this.buttonImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// checksList
			// 
			this.checksList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.checksList.CheckBoxes = true;
			this.checksList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						 this.columnHeader1,
																						 this.columnHeader2});
			this.checksList.FullRowSelect = true;
			this.checksList.GridLines = true;
			this.checksList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.checksList.Location = new System.Drawing.Point(8, 24);
			this.checksList.MultiSelect = false;
			this.checksList.Name = "checksList";
			this.checksList.Size = new System.Drawing.Size(448, 208);
			this.checksList.SmallImageList = this.listImageList;
			this.checksList.TabIndex = 0;
			this.checksList.View = System.Windows.Forms.View.Details;
			this.checksList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checksList_ItemCheck);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "State";
			this.columnHeader1.Width = 200;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Description";
			this.columnHeader2.Width = 240;
			// 
			// listImageList
			// 
			this.listImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.listImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("listImageList.ImageStream")));
			this.listImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// check
			// 
			this.check.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.check.Enabled = false;
			this.check.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.check.ImageIndex = 1;
			this.check.ImageList = this.buttonImageList;
			this.check.Location = new System.Drawing.Point(368, 264);
			this.check.Name = "check";
			this.check.Size = new System.Drawing.Size(80, 23);
			this.check.TabIndex = 2;
			this.check.Text = "  Check";
			this.check.Click += new System.EventHandler(this.check_Click);
			// 
			// subProgressBar
			// 
			this.subProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.subProgressBar.Location = new System.Drawing.Point(8, 276);
			this.subProgressBar.Name = "subProgressBar";
			this.subProgressBar.Size = new System.Drawing.Size(256, 11);
			this.subProgressBar.Step = 1;
			this.subProgressBar.TabIndex = 4;
			this.subProgressBar.Visible = false;
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(8, 264);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(256, 11);
			this.progressBar.Step = 1;
			this.progressBar.TabIndex = 4;
			this.progressBar.Visible = false;
			// 
			// timer1
			// 
			this.timer1.SynchronizingObject = this;
			this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
			// 
			// progressText
			// 
			this.progressText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.progressText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.progressText.Location = new System.Drawing.Point(8, 240);
			this.progressText.Name = "progressText";
			this.progressText.ReadOnly = true;
			this.progressText.Size = new System.Drawing.Size(448, 13);
			this.progressText.TabIndex = 5;
			this.progressText.TabStop = false;
			this.progressText.Text = "";
			this.progressText.WordWrap = false;
			this.progressText.SizeChanged += new System.EventHandler(this.progressText_SizeChanged);
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(8, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(448, 16);
			this.label1.TabIndex = 6;
			this.label1.Text = "Select Zalnotor options and components you want to check and repair:";
			// 
			// SystemChecks
			// 
			this.AcceptButton = this.check;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancel;
			this.ClientSize = new System.Drawing.Size(464, 301);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.progressText);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.subProgressBar);
			this.Controls.Add(this.check);
			this.Controls.Add(this.checksList);
			this.Controls.Add(this.cancel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "SystemChecks";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Check & Repair";
			this.Load += new System.EventHandler(this.SystemChecks_Load);
			((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Before a run, this closes with OK. During a run it asks first, and only a Yes sets
		/// canceled, so the loop stops before the next item and dialogResult yields Retry.
		/// </summary>
		private void cancel_Click(object sender, System.EventArgs e)
		{
			if( started )
			{
				System.Windows.Forms.DialogResult res = MessageBox.Show(
					"Do You want to cancel?", 
					"Warning!",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Warning
					);
				
				if(	DialogResult.Yes == res )
				{
					canceled = true;
					cancel.Enabled = false;
				}
				else
					return;
			}

			this.DialogResult = dialogResult();
		}

		public Message[] Messages
		{
			get
			{
				// Returns a new array snapshot; messages added later do not appear in it.
				return (Message[])messages.ToArray(typeof(Message));
			}
		}

		/// <summary>
		/// Snapshots every clipboard format so check_Click can restore the clipboard after using it
		/// to carry icons.
		/// </summary>
		public IDictionary<string, Object> GetClipboardData()
		{
			Dictionary<string, Object> cbData = new Dictionary<string, Object>();
			IDataObject dt = Clipboard.GetDataObject();
			// Mono has no data object for an empty clipboard.
			if (dt == null)
				return cbData;
			String[] formats = dt.GetFormats();

			foreach(String s in formats)
			{
				cbData.Add(s, dt.GetData(s));
			}
			return cbData;
		}
		public void SetClipboardData(IDictionary<string, Object> dict)
		{
			// Each Clipboard.SetData replaces the whole clipboard, so the formats are put together
			// into one data object.
			DataObject data = new DataObject();
			foreach(KeyValuePair<string, Object> kp in dict)
			{
				data.SetData(kp.Key, kp.Value);
			}
			// The second argument keeps the data on the clipboard after this process exits.
			Clipboard.SetDataObject(data, true);
		}

		/// <summary>
		/// The first click runs the checks and replaces the list with a report; the second click,
		/// once checkComplete is true, closes with OK. If no messages were produced, DialogResult
		/// is set to OK right after the run.
		/// </summary>
		private void check_Click(object sender, System.EventArgs e)
		{
			if(checkComplete)
			{
				DialogResult = DialogResult.OK;
				return;
			}

			executeTasks();

			if(0 == messages.Count)
			{
				DialogResult = DialogResult.OK;
			}

			checkComplete = true;

			progressText.Text = ""; 
            label1.Text = this.Text + " report:";
			// Doubling the ampersand stops the label from treating it as a mnemonic prefix, so
			// "Check & Repair" displays with a single ampersand.
			label1.Text = label1.Text.Replace("&", "&&");

			RichTextBox rtb = new RichTextBox();

			// The clipboard is saved before the loop because every SetImage below overwrites it.
			// The finally block restores it even if building the report throws.
			IDictionary<string, Object> cbData = GetClipboardData();
			try
			{
				rtb.Anchor = checksList.Anchor;
				rtb.Location = checksList.Location;
				rtb.Multiline = true; ;
				rtb.Name = "Report";
				rtb.ReadOnly = false;
				rtb.Size = checksList.Size;
				rtb.TabIndex = checksList.TabIndex;

				foreach(Message msg in messages)
				{
					int iNdx = -1;
					switch(msg.Type)
					{
						case MessageType.Information:
							iNdx = 4;
							break;

						case MessageType.Exclamation:
							iNdx = 3;
							break;

						case MessageType.Error:
							iNdx = 2;
							break;
					}
					// The icon is put on the clipboard and pasted at the caret before the text is
					// appended, so each report line starts with its type icon.
					System.Windows.Forms.Clipboard.SetImage(listImageList.Images[iNdx]);

					rtb.Paste();
					rtb.AppendText(msg.Text + System.Environment.NewLine);
				}
			}
			finally
			{
				SetClipboardData(cbData);
			}

			Controls.Add(rtb);
			// The box stays editable while the icons are pasted and is made read-only once the
			// report is complete.
			rtb.ReadOnly = true;

			// Hides the list and Back and relabels Check as Continue, so the next click hits the
			// checkComplete branch.
			checksList.Visible = false;
			cancel.Visible = false;

			check.Text = "  Continue";
			check.Enabled = true;
		}

		private bool	closeOnEnd()
		{
			return 0 != (m_state & State.CloseOnEnd);
		}

		/// <summary>
		/// In GUI mode, checked items run in list order. DoEvents before and after each item lets a
		/// Cancel click be handled, but Canceled is tested only before an item, so a running check
		/// always finishes. An item's image is 0 while running, then 1 on success or 2 on failure.
		/// </summary>
		private void executeTasks()
		{
			if( isGuiMode() ) 
			{
				check.Enabled = false;						
				started = true;

				cancel.Text = "  Cancel";
				cancel.ImageIndex = 0;
						
				foreach(ListViewItem item in checksList.Items)
				{
					if( Canceled)
						break;

					System.Windows.Forms.Application.DoEvents();
					if( item.Checked )
					{
						item.ImageIndex = 0;
						item.ImageIndex = executeTask((IZalnotorCheck)item.Tag) ? 1 : 2;
					}
					System.Windows.Forms.Application.DoEvents();
				}
				if( closeOnEnd() )
					this.DialogResult = dialogResult();
			}
			else
			{
				// redirect trace to console
				psacommon.Log.OutToConsole = true;

				// The headless path loads the tasks here and runs every collected check. Results
				// are ignored, so failures surface only through messages.
				LoadTasks();
				foreach( IZalnotorCheck check in m_taskObjs )
				{
					executeTask(check);
				}
			}
		}

		private DialogResult dialogResult()
		{
			if(Canceled)
				return DialogResult.Retry;
			return DialogResult.OK;
		}

		/// <summary>
		/// A throwing check is logged with its full exception text, reported to the user by its
		/// Message only, and counted as failed. A failure of the log itself is swallowed.
		/// </summary>
		private bool 	executeTask(IZalnotorCheck obj) 
		{
			try
			{
				return obj.Run();
			}
			catch( Exception ex)
			{
				try
				{
					Reconfigurator.AddToLog(ex.ToString(), EventLogEntryType.Error);
				}
				catch {} // ненадо выходить из-за проблем с логом
				AddMessage(MessageType.Error, ex.Message);
			}
			return false;
		}

		public bool Canceled
		{
			get
			{
				return canceled;
			}
		}

		/// <summary>
		/// Outside NoGUI mode, newlines become spaces so each message fits one report line; for
		/// example "a\nb" becomes "a b". Headless output keeps them.
		/// </summary>
		private string formatLogMessage(string msg)
		{
			bool noLogFormat = (0 != (m_state & State.NoGUI)) ;
			if( !noLogFormat)
				return msg.Replace( '\n', ' ' );
			return msg;
		}

		public void AddMessage(MessageType type, string description)
		{
			// Errors are logged with the raw description, while the stored message uses the
			// formatted text.
			if( MessageType.Error == type )
				Reconfigurator.AddToLog( description, EventLogEntryType.Error);

			messages.Add( new Message(type, formatLogMessage(description)) );
		}

		public void StartProgress(long cost)
		{
			progress.SetCost( cost );
			progressBar.Visible = true;
			Application.DoEvents();
		}

		/// <summary>
		/// In GUI mode, a path longer than the measured width is shortened by keeping its first
		/// folders, inserting "...", and keeping the last segment. In headless mode the text is
		/// dropped.
		/// </summary>
		protected string ProgressText
		{
			set
			{
				if( isGuiMode() )
				{
					if( 0 > progressMaximumTextLength )
						progressMaximumTextLength = Reconfigurator.RecalculateProgressMaximumTextLength( this, value );

					if( 0 < value.Length && value.Length > progressMaximumTextLength)
					{
						int sep = value.LastIndexOf('\\');
						// A trailing backslash is removed first, so the last real segment is kept
						// instead of an empty one.
						if(value.Length - 1 == sep)
						{
							value = value.Substring( 0, value.Length - 1 );
							sep = value.LastIndexOf('\\');
						}

						if( value.Length > progressMaximumTextLength)
						{
							if( 0 < sep )
							{
								// left is the position the kept prefix must end before, leaving
								// room for "...". For example, with a limit of 20 and
								// "C:\data\sites\www\file.txt" (26 chars, sep 17), left = 17 - 6 -
								// 3 = 8. The backslash at or before 8 is at 7, which gives
								// "C:\data\...\file.txt", exactly 20 chars.
								int left = sep - (value.Length - progressMaximumTextLength) - 3;
								if( 0 < left )
								{
									left = value.LastIndexOf('\\', left);
									if( 0 < left)
									{
										progressText.Text = value.Substring( 0, left + 1) + "..." + value.Substring(sep);
									}
									else
									{
										// If no earlier backslash fits, only the last segment
										// after sep is shown.
										progressText.Text = value.Substring(sep + 1);
									}
								}
								else
								{
									progressText.Text = value.Substring(sep + 1);
								}
							}
							else
							{
								// Without a usable separator, the long text is shown whole.
								progressText.Text = value;
							}
						}
						else
						{
							progressText.Text = value; 
						}
					} 
					else
					{
						progressText.Text = value; 
					}
				}
			}
		}

		/// <summary>
		/// Extends the main bar's total cost instead of resetting it as StartProgress does.
		/// </summary>
		public void AddCost(long cost)
		{
			progress.AddCost( cost );
			Application.DoEvents();
		}

		public void Progress(long val)
		{
			// An empty string reaches the setter's short-text branch and clears the progress text.
			Progress(val, "");
		}

		public void Progress(long val, string str)
		{
			progress.Update( val );
			this.ProgressText = str;
			Application.DoEvents();
		}

		/// <summary>
		/// Ends the sub-progress first so both bars are completed, cleared and hidden together.
		/// </summary>
		public void EndProgress()
		{
			EndSubProgress();
			progress.Complete();
			progress.Clear();
			progressBar.Visible = false;
			progressText.Text = ""; 
			Application.DoEvents();
		}

		public void StartSubProgress(long cost)
		{
			StartSubProgress(cost, false);
		}
		/// <summary>
		/// With addCost false the sub-bar's cost is reset; with true it is extended.
		/// </summary>
		public void StartSubProgress(long cost, bool addCost)
		{
			if( !addCost )
				subprogress.SetCost( cost );
			else
				subprogress.AddCost( cost );

			subProgressBar.Visible = true;
			Application.DoEvents();
		}

		public void SubProgress(string str)
		{
			// Calls Update without a value, unlike the overload that takes val.
			subprogress.Update();
			this.ProgressText = str;
			Application.DoEvents();
		}

		public void SubProgress(long val, string str)
		{
			subprogress.Update( val );
			this.ProgressText = str;
			Application.DoEvents();
		}

		public void EndSubProgress()
		{
			subprogress.Complete();
			subprogress.Clear();
			subProgressBar.Visible = false;
			progressText.Text = ""; 
			Application.DoEvents();
		}

		private bool noCancel()
		{
			return 0 != (m_state & State.NoCancel);
		}
		
		/// <summary>
		/// SynchronizingObject is this form, so this runs on the UI thread. The timer is stopped
		/// first and m_TimerElapsed set, so a queued second event returns without running the
		/// checks again.
		/// </summary>
		private void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			timer1.Stop();
            if (m_TimerElapsed)
            {
                return;
            }
			m_TimerElapsed = true;
			if( noCancel() )
				cancel.Enabled = false;
			executeTasks();
		}

		/// <summary>
		/// ItemCheck fires before the item's Checked changes, so the clicked item is judged by
		/// e.NewValue and the others by Checked. For example, if only item 2 is checked and the
		/// user unchecks it, nothing qualifies and Check is disabled. After the report, Check
		/// always stays enabled.
		/// </summary>
		private void checksList_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			if(!checkComplete)
			{
				for(int i=0; i < checksList.Items.Count; i++)
				{
					ListViewItem item = checksList.Items[i];

					if( i != e.Index)
					{
						if( item.Checked == true )
						{
							check.Enabled = true;
							return;
						}
					}
					else if(CheckState.Checked == e.NewValue)
					{
						check.Enabled = true;
						return;
					}
				}

				check.Enabled = false;
			}
			else
				check.Enabled = true;
		}

		/// <summary>
		/// The All branch adds the mail-server check only when the default value of the mailserver
		/// package key (32-bit registry view) is non-empty and not "none", compared
		/// case-insensitively. With no task list, most checks start checked, but
		/// VirtualHostsSecurity and Ownership need their names listed. FileSecurity accepts either
		/// of two names.
		/// </summary>
		private void LoadTasks()
		{
			if ((m_state & SystemChecks.State.All) != 0)
			{
				using (RegistryKey localMachineRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (RegistryKey mailserverRegistryKey = localMachineRegistryKey.OpenSubKey("SOFTWARE\\Zalnotor\\PSA Config\\Config\\Packages\\mailserver", false))
					{
						//  Mail  Проверка только почтового сервера Zalnotor, который выбран
						string mailServer = mailserverRegistryKey == null ? null : (string)mailserverRegistryKey.GetValue("");

						if (!String.IsNullOrEmpty(mailServer) && 0 != String.Compare("none", mailServer, true))
							AddCheck(new CheckMailServer(this),	m_bAll || null == m_tasks || m_tasks.Contains("Mail"));
					}
				}

				// Accounts
				AddCheck(new CheckZalnotorAccounts(this),			m_bAll || null == m_tasks || m_tasks.Contains("Accounts"));
				// FileSecurity
				AddCheck(new CheckZalnotorFileSecurity(this), 		m_bAll || null == m_tasks || m_tasks.Contains("MySQLDataFileSecurity") || m_tasks.Contains("FileSecurity"));
				// Services
				AddCheck(new CheckGalmeRas(this),			m_bAll || null == m_tasks || m_tasks.Contains("Services"));
				// VirtualHosts
				AddCheck(new CheckZalnotorVirtualHostsSecurity(this),m_bAll || null != m_tasks && m_tasks.Contains("VirtualHostsSecurity"));
				// Zalnotor databases
				AddCheck(new ZalnotorDatabase(this),				m_bAll || null == m_tasks || m_tasks.Contains("AppVault"));
				// Ownership
				AddCheck(new ZalnotorOwneship(this),				m_bAll || null != m_tasks && m_tasks.Contains("Ownership"));
			}
			else if((m_state & SystemChecks.State.Permissions) != 0)
			{
				// The Permissions branch adds one always-checked virtual-host check. Unless m_bAll
				// is set, m_tasks is enumerated as domain names, so it must not be null. Names are
				// lowercased to match the lowercase comparison in HostInfoList.
				CheckZalnotorVirtualHostsSecurity obj = new CheckZalnotorVirtualHostsSecurity(this);
				obj.ReadOnly = ((m_state & State.ReadOnly) != 0); 
				if(!m_bAll)
				{
					ArrayList domainList = new ArrayList();
					foreach(string s in m_tasks)
					{
						domainList.Add( s.ToLower() );
					}
					obj.DomainList = domainList;
				}
				AddCheck(obj, true);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread through LoadDelegate.BeginInvoke; AddCheck marshals the
		/// list updates.
		/// </summary>
		private void OnLoad()
		{
			if(isGuiMode())
				LoadTasks();
		}

		private bool isNeedRun()
		{
			return 0 != (m_state & State.Run);
		}

		private bool isGuiMode()
		{
			return 0 == (m_state & State.NoGUI);
		}
		private delegate void LoadDelegate();
		[System.Runtime.Remoting.Messaging.OneWay]
		private void LoadComplete(IAsyncResult ar)
		{
			// EndInvoke completes the async call and rethrows on this thread any exception raised
			// by OnLoad.
			LoadDelegate ld = (LoadDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;	
			ld.EndInvoke(ar);

			// This callback runs on a thread-pool thread, so the form is changed on the UI thread.
			if(isGuiMode())
			{
				// Buttons, cursor and timer belong to the UI thread, so they are updated through
				// BeginInvoke. Check is enabled here regardless of which items are checked.
				BeginInvoke((MethodInvoker) delegate
				{
					cancel.Enabled = true;
					check.Enabled = true;

					this.Cursor = Cursors.Default;
					runByTimer();
				});
			}
		}

		private void runByTimer()
		{
			if(isNeedRun())
			{
				// The timer interval is never set in InitializeComponent, so the
				// System.Timers.Timer default of 100 ms applies.
				timer1.Enabled = true;
				timer1.Start();
			}
		}

		private void SystemChecks_Load(object sender, System.EventArgs e)
		{
			// GUI loading is asynchronous, with a wait cursor until LoadComplete restores the
			// default. Headless loading runs synchronously before the timer is armed.
			if(isGuiMode())
			{
				LoadDelegate ld = new LoadDelegate(OnLoad);

				AsyncCallback ac = new AsyncCallback(LoadComplete);
				object owner = new object();
				ld.BeginInvoke(ac, owner);

				this.Cursor = Cursors.WaitCursor;
			} 
			else 
			{
				LoadTasks();
				this.runByTimer();
			}
		}

		private void progressText_SizeChanged(object sender, System.EventArgs e)
		{
			// Forces the next ProgressText assignment to re-measure the width that fits.
			progressMaximumTextLength = -1;
		}

		#region Mail-Enable

		public static bool Win32ImageExists(string exepath)
		{
			// File.Exists is tested first, so FileUtility.Win32Image is called only for an
			// existing file.
			return File.Exists(exepath) && FileUtility.Win32Image(exepath);
		}


		// MySql

		public static string MySqlPath
		{
			// Tries three sources in order and returns "" if none yields the server executable.
			// MYSQL_BIN_D names the bin folder, so its parent is returned; for example
			// "C:\mysql\bin\" is trimmed to "C:\mysql\bin" and then becomes "C:\mysql". The
			// installer's InstallDir is returned as is. For a service image, slashes are
			// normalized and two GetDirectoryName calls strip the exe and bin. ArgumentException
			// from malformed paths skips that source.
			get
			{
				string MySQLPath = null;

				// check Zalnotor Installation
				if(reconfigurator.Reconfigurator.zalnotorConfigKey != null)
				{
					MySQLPath = (string)reconfigurator.Reconfigurator.zalnotorConfigKey.GetValue("MYSQL_BIN_D");
					if(MySQLPath != null && 0 < MySQLPath.Length && Directory.Exists(MySQLPath))
					{
						try
						{
							if(Win32ImageExists(Path.Combine( MySQLPath, reconfigurator.Reconfigurator.MySQLServiceExe)))
								return Path.GetDirectoryName( MySQLPath.TrimEnd(new char[] {'\\'}));
						}
						catch(ArgumentException)
						{
						}
					}
				}


				// проверяем Zalnotor Installer
				using( RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Zalnotor\\Installer\\Components\\MySql"))
				{
					if( null != key)
					{
						MySQLPath = (string)key.GetValue("InstallDir");
						if( null != MySQLPath && 0 < MySQLPath.Length && Directory.Exists(MySQLPath))
						{
							if( Win32ImageExists( Path.Combine(MySQLPath, @"bin\" + reconfigurator.Reconfigurator.MySQLServiceExe)) )
								return MySQLPath;
						}
					}
				}

				//  проверяем сервис
				MySQLPath= ServiceMng.SeviceImagePath(reconfigurator.Reconfigurator.MySQLServiceName).Replace('/', '\\');
				try
				{
					if( 0 < MySQLPath.Length && Win32ImageExists( MySQLPath))
					{
						return Path.GetDirectoryName(Path.GetDirectoryName(MySQLPath));
					}
				}
				catch(ArgumentException)
				{
				}

				return "";
			}
		}







		// Mail Enable

		public static string MailEnableInstDir
		{
			// Mail Enable's own key holds the executables directly, so its parent is returned. The
			// installer key expects them under bin and returns InstallDir unchanged. Then the
			// image paths of five services are tried in turn, and the first existing one, two
			// levels up, wins.
			get
			{
				string MEInstPath = null;

				// проверяем почтовик ME
				using( RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Mail Enable\\Mail Enable"))
				{
					if( null != key)
					{
						MEInstPath = (string)key.GetValue("Application Directory");
						if( null != MEInstPath && 0 < MEInstPath.Length && Directory.Exists(MEInstPath))
						{
							if(Win32ImageExists(System.IO.Path.Combine(MEInstPath, "MELSC.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, "MEMTA.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, "MEPOC.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, "MEPOPS.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, "MESMTPC.EXE")))
								return System.IO.Path.GetDirectoryName(MEInstPath);
						}
					}
				}


				// проверяем почтовик Zalnotor Installer
				using( RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Zalnotor\\Installer\\Components\\MailEnable"))
				{
					if( null != key)
					{
						MEInstPath = (string)key.GetValue("InstallDir");
						if( null != MEInstPath && 0 < MEInstPath.Length && Directory.Exists(MEInstPath))
						{
							if(Win32ImageExists(System.IO.Path.Combine(MEInstPath, @"bin\MELSC.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, @"bin\MEMTA.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, @"bin\MEPOC.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, @"bin\MEPOPS.EXE")) 
								|| Win32ImageExists(System.IO.Path.Combine(MEInstPath, @"bin\MESMTPC.EXE")))
								return MEInstPath;
						}
					}
				}

				//  проверяем сервисы

				MEInstPath = ServiceMng.SeviceImagePath("MELCS").Replace('/', '\\');
				try
				{
					if( 0 < MEInstPath.Length && Win32ImageExists( MEInstPath))
					{
						return Path.GetDirectoryName(Path.GetDirectoryName(MEInstPath));
					}
				}
				catch(ArgumentException)
				{
				}


				MEInstPath = ServiceMng.SeviceImagePath("MEMTAS").Replace('/', '\\');
				try
				{
					if( 0 < MEInstPath.Length && Win32ImageExists( MEInstPath))
					{
						return Path.GetDirectoryName(Path.GetDirectoryName(MEInstPath));
					}
				}
				catch(ArgumentException)
				{
				}


				MEInstPath = ServiceMng.SeviceImagePath("MEPOCS").Replace('/', '\\');
				try
				{
					if( 0 < MEInstPath.Length && Win32ImageExists( MEInstPath))
					{
						return Path.GetDirectoryName(Path.GetDirectoryName(MEInstPath));
					}
				}
				catch(ArgumentException)
				{
				}
				MEInstPath = ServiceMng.SeviceImagePath("MEPOPS").Replace('/', '\\');
				try
				{
					if( 0 < MEInstPath.Length && Win32ImageExists( MEInstPath))
					{
						return Path.GetDirectoryName(Path.GetDirectoryName(MEInstPath));
					}
				}
				catch(ArgumentException)
				{
				}
				MEInstPath = ServiceMng.SeviceImagePath("MESMTPCS").Replace('/', '\\');
				try
				{
					if( 0 < MEInstPath.Length && Win32ImageExists( MEInstPath))
					{
						return Path.GetDirectoryName(Path.GetDirectoryName(MEInstPath));
					}
				}
				catch(ArgumentException)
				{
				}

				return "";
			}
		}

		#endregion

		#region Bind
		public static string NamedInstDir
		{
			// BIND's own key must have bin\named.exe beneath it, while the installer key needs
			// only an existing directory. "" is returned when neither matches.
			get
			{
//				HKEY_LOCAL_MACHINE \ SOFTWARE \ ISC \ BIND ключ InstallDir
                string NamedInstPath = null;
				using( RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ISC\BIND"))
				{
					if( null != key)
					{
						NamedInstPath = (string)key.GetValue("InstallDir");
						if( null != NamedInstPath && 0 < NamedInstPath.Length 
							&& Directory.Exists(NamedInstPath)
							&& Win32ImageExists(Path.Combine(NamedInstPath, @"bin\named.exe")))
							return NamedInstPath;
					}
				}


				// проверяем Zalnotor Installer
				using( RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Zalnotor\\Installer\\Components\\Bind"))
				{
					if( null != key)
					{
						NamedInstPath = (string)key.GetValue("InstallDir");
						if( null != NamedInstPath && 0 < NamedInstPath.Length && Directory.Exists(NamedInstPath))
						{
							return NamedInstPath;
						}
					}
				}

				return "";
			}
		}
		#endregion

		public static ArrayList HostInfoList( ArrayList domainList)
		{
			// Without the config key or HTTPD_VHOSTS_D this throws instead of returning an empty
			// list.
			if(Reconfigurator.zalnotorConfigKey != null)
			{
				string VHostsPath = (string)Reconfigurator.zalnotorConfigKey.GetValue("HTTPD_VHOSTS_D");
				if(VHostsPath == null)
					throw new Exception("Unable to get Zalnotor Virtual Hosts path");

				ArrayList hosts = new ArrayList();

				using (PSAMySQLDatabase db = new PSAMySQLDatabase())
					// process domains
                using (PSAMySQLRecordSet recordSet = db.query("SELECT id, name, htype FROM domains WHERE webspace_id = 0"))
					while(recordSet.next())
					{
						// Only domains without a webspace_id whose htype passes
						// DomainInformation.CheckedType are considered.
						if(!DomainInformation.CheckedType(recordSet[2]))
							continue;

						using (PSAMySQLRecordSet subRs = db.query("SELECT su.login " +
							"FROM `hosting` h, `sys_users` su " +
							"WHERE h.sys_user_id = su.id AND h.dom_id = " + db.escape(recordSet[0])))
						{
							// Domains with no hosting row joined to a system user are skipped;
							// that login becomes the domain's user name.
							if (!subRs.next())
								continue;
	
							// A null domainList accepts every domain; otherwise the lowercased
							// name must be in the list, so callers must supply lowercase names.
							if(domainList == null || domainList.Contains(recordSet[1].ToLower()))
							{
								// Domain Information
								hosts.Add(
									new DomainInformation(
										recordSet[1],
										subRs[0],
										Path.Combine(VHostsPath, recordSet[1]),
										recordSet[2]
									)
								);

								// For each web user of the domain whose sys_users row exists, an
								// entry is added as "domain/~login" under
								// VHosts\domain\web_users\login. For example, login bob on
								// example.com gives "example.com/~bob".
								using (PSAMySQLRecordSet subRs2 = db.query("SELECT `sys_user_id` " +
								                                               "FROM `web_users` s " +
								                                               "WHERE dom_id = " + db.escape(recordSet[0])))
                                {
                                    while (subRs2.next())
                                        using (PSAMySQLRecordSet subRs3 = db.query("SELECT `login` " +
                                                                                      "FROM `sys_users` " +
                                                                                      "WHERE `id`= " + db.escape(subRs2[0]) ))
									
										if(subRs3.next())
										{
											// WebUser information
											hosts.Add(
												new WebuserInformation(
													recordSet[1],
													recordSet[1] + "/~" + subRs3[0],
													subRs3[0],
													subRs[0],
													Path.Combine(Path.Combine(Path.Combine(VHostsPath, recordSet[1]), "web_users"), subRs3[0])
												)
											);
										}
                                }
							}
						}
					}

				return hosts;
			}
			
			throw new Exception("Unable to get Zalnotor Virtual Hosts path");
		}
	}

	/// <summary>
	/// Read-only base record for a hosting entry; the protected constructor means only subclasses
	/// create it, and the constructor overwrites the default type.
	/// </summary>
	internal class HostingInformation
	{
		protected string name;
		protected string userName;
		protected string path;
		protected psaobsolete.VHostsSecurity.HostingType type = psaobsolete.VHostsSecurity.HostingType.HOSTING;

		protected HostingInformation(string _name, string _userName, string _path, psaobsolete.VHostsSecurity.HostingType _type)
		{
			name = _name;
			userName = _userName;
			path = _path;
			type = _type;
		}

		public string	Name
		{
			get { return name;}
		}
		public string	UserName
		{
			get { return userName;}
		}
		public string	Path
		{
			get { return path;}
		}
		public psaobsolete.VHostsSecurity.HostingType Type
		{
			get { return type;}
		}
	}
}
