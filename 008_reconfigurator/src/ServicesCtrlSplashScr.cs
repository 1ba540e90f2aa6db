/*
 * Modal splash dialog that starts a fixed set of services, or restores earlier service states, on
 * a background thread while a progress bar advances. Loading the form launches startServicesAsync
 * through a delegate BeginInvoke; that method sets up the bar on the UI thread through Invoke and
 * then does the service work off it. A 200 ms timer raised on the UI thread moves the bar each
 * tick. Once the background call completes, the timer fills the bar and closes the dialog with OK
 * or, after a logged failure, Retry.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;
using System.Timers;
using psaobsolete;
using psacommon;

namespace reconfigurator
{
	public class ServicesCtrlSplashScr : System.Windows.Forms.Form
	{
        private System.Timers.Timer timer;
        private System.Windows.Forms.ProgressBar progressBar;

        private ServiceCtrl serviceCtrl = new ServiceCtrl();
        /// <summary>
        /// The progress scale gives each entry in this array an equal share of the bar.
        /// </summary>
        private string[] mustbeServices = { "plesksrv" };
        /// <summary>
        /// With the 200 ms interval, each service's share is 180000 / 200 = 900 units of bar range.
        /// </summary>
        private const int WAIT_SERVICE_TIMEOUT = 3 * 60 * 1000;
        private const int FAST_PROGRESS_TIMEOUT = 15 * 1000;
        private const int FAST_PROGRESS_PERCENT = 50;
        private int fastProgressMaxValue;
        private int fastStepsCount;
        private int processedServices;

        IAsyncResult startServicesAsyncResult;
        /// <summary>
        /// Stays Retry unless a start or restore returns without throwing.
        /// </summary>
        private DialogResult startServicesResult = DialogResult.Retry;

		public ServicesCtrlSplashScr()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

        #region Windows Form Designer generated code
        /// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ServicesCtrlSplashScr));
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.timer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(8, 8);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(208, 16);
            this.progressBar.TabIndex = 0;
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 200;
            this.timer.SynchronizingObject = this;
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.onTimerElapsed);
            // 
            // ServicesCtrlSplashScr
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(224, 29);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ServicesCtrlSplashScr";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.onLoad);
            ((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

        delegate void LoadDelegate(); 

        #region Events
        private void clearFastSteps()
        {
            fastStepsCount = 0;
        }

        private void ctrl_ChangedState(string name, bool start)
        {
            if (InvokeRequired)
            {
                Invoke(new ServiceStateChangedDelegate(ctrl_ChangedState), new object[] { name, start });
                return;
            }
            // With one service and Maximum 900, the first event computes 0 * 900 = 0 and leaves
            // the bar alone, because the processed count is raised only afterwards. The bar never
            // moves backwards or past Maximum.
            int newValue = processedServices * (progressBar.Maximum - progressBar.Minimum) / mustbeServices.Length + progressBar.Minimum;
            if (progressBar.Value < newValue && progressBar.Maximum >= newValue)
                progressBar.Value = newValue;
            // Resetting the fast-step count lets the faster advance per tick resume after each
            // service event.
            clearFastSteps();
            processedServices++;
        }
        #endregion

        private void setProgressBarValues()
        {
            progressBar.Minimum = 0;

            // 1 service * 180000 ms / 200 ms gives a Maximum of 900.
            progressBar.Maximum = (int)(mustbeServices.Length * WAIT_SERVICE_TIMEOUT / timer.Interval);

            progressBar.Value = 0;
            // 180000 / (200 * 50 / 100) allows up to 1800 fast ticks between resets.
            fastProgressMaxValue = (int)(WAIT_SERVICE_TIMEOUT / (timer.Interval*FAST_PROGRESS_PERCENT/100));

            processedServices = 0;
        }

        private void initTimer()
        {
            timer.Enabled = true;
        }

        private void prepareOrRestoreServices()
        {
            // When the controller reports a zero Total, the listed services are started and each
            // state change drives the bar; otherwise the recorded states are restored, with no
            // progress events wired.
            if (serviceCtrl.Total == 0)
            {
                serviceCtrl.ChangedState += new ServiceStateChangedDelegate(ctrl_ChangedState);
                try
                {
                    serviceCtrl.StartServices( mustbeServices );
                    startServicesResult = DialogResult.OK;
                }
                catch (Exception e)
                {
                    // Errors from either branch are logged and swallowed, so startServicesResult
                    // stays Retry.
                    Log.Write(LogType.FILE, e);                    
                }
            }
            else
            {
                try
                {
                    serviceCtrl.RestoreStates();
                    startServicesResult = DialogResult.OK;
                }
                catch(Exception e)
                {
                    Log.Write(LogType.FILE, e);
                }
            }
        }

        private void startServicesAsync()
        {
            // Setup runs on the UI thread before any service work; prepareOrRestoreServices then
            // runs on this background thread, and ctrl_ChangedState marshals its bar updates back
            // with Invoke.
            Invoke(new LoadDelegate(setProgressBarValues));
            Invoke(new LoadDelegate(clearFastSteps));

            Invoke(new LoadDelegate(initTimer));

            prepareOrRestoreServices();
        }

        /// <summary>
        /// Ends the async call so an exception there comes back; the cursor is restored on the UI
        /// thread when the dialog finishes.
        /// </summary>
        [OneWay]
        private void startServicesAsyncComplete(IAsyncResult ar)
        {
            // AsyncDelegate returns the delegate started in onLoad, which EndInvoke needs.
            LoadDelegate ld = (LoadDelegate) ((AsyncResult) ar).AsyncDelegate;
            ld.EndInvoke( ar );
        }

        private int fastStep
        {
            get
            {
                // Evaluates to 180000 / 200 / (15000 / 200) * 50 / 100 = 900 / 75 * 0.5 = 6 units
                // per tick, so fast steps alone fill 900 units in 150 ticks, about 30 seconds.
                return (int)(WAIT_SERVICE_TIMEOUT / timer.Interval / (FAST_PROGRESS_TIMEOUT / timer.Interval) * FAST_PROGRESS_PERCENT / 100);
            }
        }

        #region Events

        private void onLoad(object sender, System.EventArgs e)
        {
            LoadDelegate ld = new LoadDelegate(startServicesAsync);
            AsyncCallback cl = new AsyncCallback(startServicesAsyncComplete);
            object state = new object();
            // The result is kept so the timer can poll IsCompleted.
            startServicesAsyncResult = ld.BeginInvoke( cl, state);
            Cursor = Cursors.WaitCursor;
        }

        private void finishDialog()
        {
            // Filling the bar and pumping messages lets the full bar paint before the dialog
            // closes.
            progressBar.Value = progressBar.Maximum;
            Application.DoEvents();
            // The timer stops with the dialog; the next showing starts it again (initTimer).
            timer.Enabled = false;
            Cursor = Cursors.Default;
            // Setting DialogResult on a modal form closes it.
            DialogResult = startServicesResult;
        }

        private void setProgressBarValue()
        {
            int step = 1;
            // Steps of 6 are used while fewer than 1800 fast steps have been taken since the last
            // reset; after that the bar advances one unit per tick.
            if (fastProgressMaxValue > fastStepsCount)
                {
                step = fastStep;
                fastStepsCount++;
                }
            // A step that would reach or pass Maximum sets the bar to Maximum instead.
            if (progressBar.Value + step < progressBar.Maximum)
                {
                progressBar.Value += step;
                    }
            else if (progressBar.Value < progressBar.Maximum)
                    {
                progressBar.Value = progressBar.Maximum;
                    }
        }

        private void onTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Completion is checked before the bar advances, so the tick that sees the background
            // work done finishes the dialog instead of moving the bar.
            if (startServicesAsyncResult.IsCompleted)
            {
                finishDialog();
                return;
            }
            setProgressBarValue();
        }
        #endregion

    }
}
