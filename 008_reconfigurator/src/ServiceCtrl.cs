using System.Collections;


namespace reconfigurator
{
	/// <summary>
	/// Control active windows service state
	/// </summary>
	public class ServiceCtrl
	{
		public event ServiceStateChangedDelegate ChangedState;

		/// <summary>
		/// These lists record the names this instance changed, so RestoreStates can reverse only
		/// those changes.
		/// </summary>
		private ArrayList stoppedList = new ArrayList();

		private ArrayList startedList = new ArrayList();

		private void startStopServices(ICollection services, ArrayList processedList, bool start)
		{
			string statusPrexif = start ? "Starting service " : "Stopping service ";
			foreach (string serviceName in services)
			{
				System.ServiceProcess.ServiceController ctrl;
				try
				{
					ctrl = new System.ServiceProcess.ServiceController(serviceName);
				}
				catch
				{
					// ChangedState is raised without a null check, so a handler must be attached.
					// An invalid name is reported and then skipped.
					ChangedState(statusPrexif + serviceName, start);
					continue;
				}

				try
				{
					string displayName = serviceName;
					try
					{
						displayName = ctrl.DisplayName;
					}
					catch
					{
					}
					ChangedState(statusPrexif + displayName, start);
					
					try
					{
						// A service being started is recorded only if it was inactive, so
						// restoring never stops a service that was already running. A name is
						// recorded before the attempt. A failed start is passed to the caller,
						// except while restoring; other failures are ignored.
						if (processedList != null)
							if (start == false || ServiceMng.IsActive(ctrl) == false)
								processedList.Add(serviceName);

						ServiceMng.StartStopService(ctrl, start);
					}
					catch
					{
						if (start && processedList != null)
							throw;
					}
				}
				finally
				{
					ctrl.Dispose();
				}
			}
		}

		public void StopServices(ICollection services)
		{
			startStopServices(services, stoppedList, false);
		}

		public void StartServices(ICollection services)
		{
			startStopServices(services, startedList, true);
		}

		public void RestoreStates()
		{
			if (stoppedList.Count > 0)
			{
				// A null list keeps the restore step from recording anything again.
				startStopServices(stoppedList, null, true);
				stoppedList.Clear();
			}
			if (startedList.Count > 0)
			{
				startStopServices(startedList, null, false);
				startedList.Clear();
			}
		}

		public int Total
		{
			get { return stoppedList.Count + startedList.Count; }
		}
	}
}
