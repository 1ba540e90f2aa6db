/*
 * Installs Windows services and changes their logon account through Service Control Manager calls
 * imported from Advapi32, and reads a service's stored configuration back into a marshalled
 * struct. A second class drives services through ServiceController, bringing prerequisites up
 * before a start and dependents down before a stop, and edits display name, description, start
 * mode and image path directly under the service's registry key. The Service Control Manager
 * methods open the manager first, then create or open a service, and turn a zero handle or false
 * result into a Win32Exception, which picks up the error code kept by SetLastError.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace reconfigurator
{
	class ServiceConfigurator
	{

		private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
		private const int SERVICE_INTERACTIVE_PROCESS = 256;
		/// <summary>
		/// Passed as the type, start and error-control arguments of ChangeServiceConfig so those
		/// settings stay as they are.
		/// </summary>
		private const int SERVICE_NO_CHANGE = -1;

		private const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
		private const int SC_MANAGER_CONNECT = 1;
		private const int SC_MANAGER_CREATE_SERVICE = 2;
		private const int SC_MANAGER_ENUMERATE_SERVICE = 4;
		private const int SC_MANAGER_LOCK = 8;
		private const int SC_MANAGER_QUERY_LOCK_STATUS = 16;
		private const int SC_MANAGER_MODIFY_BOOT_CONFIG = 32;

		[DllImport("Advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
		private static extern IntPtr OpenSCManager(
			IntPtr lpMachineName,
			IntPtr lpDatabaseName,
			int dwDesiredAccess);

		[DllImport("Advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
		private static extern IntPtr OpenService(
			IntPtr hSCManager,
			string lpServiceName,
			int dwDesiredAccess);

		private const int SERVICE_QUERY_CONFIG = 1;
		private const int SERVICE_CHANGE_CONFIG = 2;
		private const int SERVICE_QUERY_STATUS = 4;
		private const int SERVICE_ENUMERATE_DEPENDENTS = 8;
		private const int SERVICE_START = 16;
		private const int SERVICE_STOP = 32;
		private const int SERVICE_PAUSE_CONTINUE = 64;
		private const int SERVICE_INTERROGATE = 128;
		private const int SERVICE_USER_DEFINED_CONTROL = 256;
		private const int SERVICE_ALL_ACCESS = 0xF01FF;
		private const int SERVICE_WIN32_OWN_PROCESS = 16;
		private const int SERVICE_AUTO_START = 2;
		private const int SERVICE_ERROR_IGNORE = 0;
		private const int SERVICE_ERROR_NORMAL = 1;
		private const int SERVICE_ERROR_SEVERE = 2;
		private const int SERVICE_ERROR_CRITICAL = 3;

		/// <summary>
		/// Layout filled by QueryServiceConfig, whose string fields are pointers into the same
		/// buffer and are read as ANSI strings.
		/// </summary>
		public struct QUERY_SERVICE_CONFIG
		{
			public int dwServiceType;
			public int dwStartType;
			public int dwErrorControl;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpBinaryPathName;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpLoadOrderGroup;
			public int dwTagId;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpDependencies;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpServiceStartName;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpDisplayName;
		};

		/// <summary>
		/// GetServiceInfo calls this twice: first with no buffer to learn the size through
		/// pcbBytesNeeded, then with a buffer of that size.
		/// </summary>
		[DllImport("Advapi32.dll", EntryPoint = "QueryServiceConfig", SetLastError = true)]
		private static extern bool QueryServiceConfig(
			IntPtr hService,
			IntPtr lpServiceConfig,
			int cbBufSize,
			out int pcbBytesNeeded);

		[DllImport("Advapi32.dll", EntryPoint = "CloseServiceHandle")]
		private static extern bool CloseServiceHandle(IntPtr hSCObject);

		[DllImport("Advapi32.dll", EntryPoint = "ChangeServiceConfig", SetLastError = true)]
		private static extern bool ChangeServiceConfig(
			IntPtr hService,
			int dwServiceType,
			int dwStartType,
			int dwErrorControl,
			string lpBinaryPathName,
			string lpLoadOrderGroup,
			IntPtr lpdwTagId,
			string lpDependencies,
			string lpServiceStartName,
			string lpPassword,
			string lpDisplayName);

		[DllImport("Advapi32.dll", EntryPoint = "CreateService", SetLastError = true)]
		private static extern IntPtr CreateService(
			IntPtr hService,
			string lpServiceName,
			string lpServiceDisplayName,
			int dwDesiredAccess,
			int dwServiceType,
			int dwStartType,
			int dwErrorControl,
			string lpBinaryPathName,
			string lpLoadOrderGroup,
			IntPtr lpdwTagId,
			string lpDependencies,
			string lpServiceStartName,
			string lpPassword);

		/// <summary>
		/// Installs with no dependencies and a null account and password, which the service manager
		/// runs as LocalSystem.
		/// </summary>
		public static void CreateSystemService(
			string serviceName,
			string displayName,
			string binaryFileName)
		{
			CreateSystemService(serviceName, displayName, binaryFileName, null, null, null);
		}

		/// <summary>
		/// Registers a service that starts automatically in its own process, with normal error
		/// control and an empty load-order group; it throws Win32Exception when the manager cannot
		/// be opened or creation fails, for example when the name is already taken.
		/// </summary>
		public static void CreateSystemService(
			string serviceName,
			string displayName,
			string binaryFileName, string dependencies, string loginName, string password)
		{
			// Set before the try so finally can tell whether the manager was ever opened.
			IntPtr hService = IntPtr.Zero;
			try
			{
				hService = OpenSCManager(IntPtr.Zero, IntPtr.Zero, SC_MANAGER_ALL_ACCESS);
				if (hService.ToInt32() == 0)
					throw new System.ComponentModel.Win32Exception();
				IntPtr serviceHandle = CreateService(
					hService,
					serviceName,
					displayName,
					SERVICE_ALL_ACCESS,
					SERVICE_WIN32_OWN_PROCESS,
					SERVICE_AUTO_START,
					SERVICE_ERROR_NORMAL,
					binaryFileName,
					"",
					IntPtr.Zero,
					dependencies,
					loginName,
					password);

				if (serviceHandle.ToInt32() == 0)
					throw new System.ComponentModel.Win32Exception();
			}
			finally
			{
				if (hService.ToInt32() != 0)
					CloseServiceHandle(hService);
			}
		}

		/// <summary>
		/// Sets the account and password the service logs on as, and through the last argument its
		/// display name; null for descr, path, group or dependencies leaves that setting unchanged.
		/// The service is opened with change-config access only.
		/// </summary>
		public static void ChangeAccount(
			string serviceName,
			string username,
			string password,
			string descr)
		{
			// Both handles start at zero so finally closes only those actually opened, the service
			// handle before the manager that produced it.
			IntPtr hService = IntPtr.Zero, serviceHandle = IntPtr.Zero;
			try
			{
				hService = OpenSCManager(IntPtr.Zero, IntPtr.Zero, SC_MANAGER_ALL_ACCESS);
				if (hService.ToInt32() == 0)
					throw new System.ComponentModel.Win32Exception();
				serviceHandle = OpenService(
					hService,
					serviceName,
					SERVICE_CHANGE_CONFIG);

				if (serviceHandle.ToInt32() == 0)
					throw new System.ComponentModel.Win32Exception();

				bool changeResult = ChangeServiceConfig(
					serviceHandle,
					SERVICE_NO_CHANGE,
					SERVICE_NO_CHANGE,
					SERVICE_NO_CHANGE,
					null,
					null,
					IntPtr.Zero,
					null,
					username,
					password,
					descr
					);

				if (!changeResult)
					throw new System.ComponentModel.Win32Exception();

			}
			finally
			{
				if (serviceHandle.ToInt32() != 0)
					CloseServiceHandle(serviceHandle);
				if (hService.ToInt32() != 0)
					CloseServiceHandle(hService);
			}
		}

		/// <summary>
		/// Leaves the display name unchanged.
		/// </summary>
		public static void ChangeAccount(
			string serviceName,
			string username,
			string password)
		{
			ChangeAccount(serviceName, username, password, null);
		}

		/// <summary>
		/// Returns the service's type, start mode, error control, binary path, group, tag,
		/// dependencies, account and display name.
		/// </summary>
		public static QUERY_SERVICE_CONFIG GetServiceInfo(string serviceName)
		{
			IntPtr hService = OpenSCManager(IntPtr.Zero, IntPtr.Zero, SC_MANAGER_ALL_ACCESS);
			if (hService.ToInt32() <= 0)
				throw new System.ComponentModel.Win32Exception();
			IntPtr serviceHandle = OpenService(hService, serviceName, SERVICE_QUERY_CONFIG);
			if (serviceHandle.ToInt32() <= 0)
				throw new System.ComponentModel.Win32Exception();

			int dwBytesNeed;
			QUERY_SERVICE_CONFIG qscfg = new QUERY_SERVICE_CONFIG();
			IntPtr qscfgPtr = IntPtr.Zero;
			// With a zero-size buffer the call is expected to fail and report the size needed; it
			// throws only when the call fails and no size was reported.
			if ((!QueryServiceConfig(serviceHandle, qscfgPtr, 0, out dwBytesNeed)) & (dwBytesNeed == 0))
				throw new System.ComponentModel.Win32Exception();
			// If 200 bytes were reported, the second call gets a buffer of exactly 200 bytes.
			qscfgPtr = Marshal.AllocHGlobal((int)dwBytesNeed);

			if (!QueryServiceConfig(serviceHandle, qscfgPtr, dwBytesNeed, out dwBytesNeed))
				throw new System.ComponentModel.Win32Exception();
			// PtrToStructure builds managed strings from the pointers in the buffer, so the
			// returned struct stays usable after FreeHGlobal.
			qscfg = (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(qscfgPtr, typeof(QUERY_SERVICE_CONFIG));
			Marshal.FreeHGlobal(qscfgPtr);

			return qscfg;
		}
	}

	public class ServiceMng
	{
		/// <summary>
		/// Values for the registry Start value written by ChangeSeviceStartMode.
		/// </summary>
		public const int SERVICE_AUTO_START = 2;
		public const int SERVICE_DISABLED = 4;

		/// <summary>
		/// Running and the two pending states leading to running count as active, so a service
		/// already starting or resuming is not started again; paused, stop pending and stopped
		/// count as inactive.
		/// </summary>
		public static bool IsActive(System.ServiceProcess.ServiceController controller)
		{
			switch (controller.Status)
			{
				case System.ServiceProcess.ServiceControllerStatus.Running:
				case System.ServiceProcess.ServiceControllerStatus.StartPending:
				case System.ServiceProcess.ServiceControllerStatus.ContinuePending:
					return true;
				default: return false;
			}
		}

		/// <summary>
		/// When the service is already in the requested state it only waits. Otherwise it first
		/// recurses into prerequisites (start) or dependents (stop), so the service manager accepts
		/// the command. Any failure, including the final wait timing out, is rethrown wrapped with
		/// the service name.
		/// </summary>
		public static void StartStopService(System.ServiceProcess.ServiceController controller, bool start)
		{
			try
			{
				// Seconds for the final WaitForStatus: 30 when no command was sent here, 5 once
				// the polling loops have already waited.
				int timeout = 30;

				if (IsActive(controller) != start)
				{
					System.ServiceProcess.ServiceController[] servicesList;
					if (start)
						servicesList = controller.ServicesDependedOn;
					else
						servicesList = controller.DependentServices;
					foreach (System.ServiceProcess.ServiceController dependService in servicesList)
						StartStopService(dependService, start);


					// Captured before the command so the loop below can detect the first status
					// change.
					System.ServiceProcess.ServiceControllerStatus st = controller.Status;
					if (start)
						controller.Start();
					else
						controller.Stop();

					// Polls every 100 ms, up to 100 times (about 10 seconds), until the status
					// leaves the captured one, pumping Windows Forms messages so a UI caller stays
					// responsive.
					for (int i = 0; i < 100 && controller.Status == st; i++)
					{
						System.Threading.Thread.Sleep(100);
						controller.Refresh();
						System.Windows.Forms.Application.DoEvents();
					}

					{
						// Then waits while the service stays pending in the requested direction,
						// up to 3000 × 100 ms, about five minutes.
						for (int i = 0; i < 3000 && controller.Status == (start ? System.ServiceProcess.ServiceControllerStatus.StartPending : System.ServiceProcess.ServiceControllerStatus.StopPending); i++)
						{
							System.Threading.Thread.Sleep(100);
							controller.Refresh();
							System.Windows.Forms.Application.DoEvents();
						}
						timeout = 5;
					}
				}
				// Throws a timeout exception if the target status is not reached in time; the
				// catch below wraps it.
				controller.WaitForStatus(start ? System.ServiceProcess.ServiceControllerStatus.Running : System.ServiceProcess.ServiceControllerStatus.Stopped, new TimeSpan(0, 0, timeout));
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Cannot start service {0}. System error is: {1}", controller.ServiceName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Matches the service name, not the display name, ignoring case; returns null when no
		/// installed service matches.
		/// </summary>
		public static System.ServiceProcess.ServiceController Controller(string name)
		{
			System.ServiceProcess.ServiceController[] Svcs = System.ServiceProcess.ServiceController.GetServices();
			foreach (System.ServiceProcess.ServiceController oSvc in Svcs)
				if (string.Compare(name, oSvc.ServiceName, true) == 0)
					return oSvc;
			return null;
		}

		/// <summary>
		/// Writes the service's registry key directly instead of going through the service manager;
		/// when the key is missing nothing is written and no error is raised.
		/// </summary>
		public static void SetServiceDisplayNameAndDescription(
			string serviceName,
			string displayName,
			string description)
		{
			using (Microsoft.Win32.RegistryKey serviceRootKeys = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", serviceName), true))
			{
				if (serviceRootKeys != null)
				{
					serviceRootKeys.SetValue("DisplayName", displayName);
					serviceRootKeys.SetValue("Description", description);
				}
			}
		}

		/// <summary>
		/// mode is stored as an integer, for example SERVICE_DISABLED (4) or SERVICE_AUTO_START
		/// (2); nothing happens if the service has no key.
		/// </summary>
		public static void ChangeSeviceStartMode(string serviceName, int mode)
		{
			using (Microsoft.Win32.RegistryKey serviceRootKeys = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", serviceName), true))
			{
				if (serviceRootKeys != null)
					serviceRootKeys.SetValue("Start", (int)(mode));
			}
		}

		/// <summary>
		/// Returns the executable path from ImagePath without its arguments, or an empty string
		/// when the key or value is missing or no existing file can be found.
		/// </summary>
		public static string SeviceImagePath(string serviceName)
		{
			using (Microsoft.Win32.RegistryKey serviceRootKeys = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", serviceName)))
			{
				if (serviceRootKeys == null)
					return "";
				string Descr = (string)serviceRootKeys.GetValue("ImagePath");
				if (Descr == null)
					return "";
				// Quoted path: the text up to the closing quote is returned, so "C:\A B\s.exe" -k
				// x gives C:\A B\s.exe; with no closing quote, everything after the opening quote.
				if ('"' == Descr[0])
				{
					int indx = Descr.IndexOf('"', 1);
					if (indx > 0)
						return Descr.Substring(1, indx - 1);
					else
						return Descr.Substring(1);
				}
				string result = Descr;
				// Trims the last space-separated part until an existing file remains: C:\P F\s.exe
				// -k x is tried whole, then as C:\P F\s.exe -k, then C:\P F\s.exe.
				while (File.Exists(result) == false)
				{
					// Some services doesn't use quotes around exec file path.
					// We change path correct little.
					int indx = result.LastIndexOf(' ');
					// No space left past the first character means no candidate remains, so the
					// result is empty.
					if (indx <= 0)
						return "";
					result = result.Substring(0, indx);
				}
				return result;
			}
		}

		/// <summary>
		/// The value is written as given, so any quoting around a path with spaces is up to the
		/// caller.
		/// </summary>
		public static void ChangeSeviceImagePath(string serviceName, string imagePath)
		{
			using (Microsoft.Win32.RegistryKey serviceRootKeys = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", serviceName), true))
			{
				if (serviceRootKeys != null)
					serviceRootKeys.SetValue("ImagePath", imagePath);
			}
		}
	}
}
