// Stand-in for the Windows Task Scheduler, which this machine lacks: the tasks registered with it
// and its service "Schedule", kept in one XML file named by the value Store of
// HKLM\SOFTWARE\Stand-ins\Task Scheduler (stubs/setup points it into var/). The scheduler is
// reached only while its service runs. The service is started and asked through
// System.ServiceProcess.ServiceController, which this assembly also holds for it (Mono's is not
// implemented on Unix). Nothing starts the tasks at their times here: the stand-in keeps what is
// registered, to be read back.
// The other services of this machine are the ones registered under
// HKLM\SYSTEM\CurrentControlSet\Services, whose state the stand-in keeps in the key's value Status.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace TaskScheduler
{
	/// <summary>
	/// The week of the month of a trigger that starts on a week day of one week of the month.
	/// </summary>
	public enum WhichWeek
	{
		FirstWeek = 1,
		SecondWeek = 2,
		ThirdWeek = 3,
		FourthWeek = 4,
		LastWeek = 5,
	}

	/// <summary>
	/// When a task starts: Kind (Hourly, Daily, Weekly, Monthly, MonthlyByWeek) with the minutes,
	/// hours and days it starts at, every Weeks weeks, or in the Week of the month.
	/// </summary>
	public class Trigger
	{
		[XmlAttribute] public string Kind;
		public int[] Minutes;
		public int[] Hours;
		public int[] Days;
		[XmlAttribute] public short Weeks;
		[XmlAttribute] public WhichWeek Week;

		public bool ShouldSerializeWeek()
		{
			return Week != 0;
		}
	}

	/// <summary>
	/// A program that a task starts, with its arguments, in its working directory.
	/// </summary>
	public class ExecAction
	{
		[XmlAttribute] public string Path;
		[XmlAttribute] public string Arguments;
		[XmlAttribute] public string WorkingDirectory;
	}

	/// <summary>
	/// A registered task, named by its path (folders and name, "\folder\name"), run as Account.
	/// A MaxRunTime of zero lets it run without limit.
	/// </summary>
	public class ScheduledTask
	{
		[XmlAttribute] public string Name;
		[XmlAttribute] public string Account;
		[XmlAttribute] public string Comment;
		[XmlAttribute] public bool Enabled = true;
		[XmlAttribute] public ProcessPriorityClass Priority = ProcessPriorityClass.Normal;
		[XmlIgnore] public TimeSpan MaxRunTime;
		public List<ExecAction> Actions = new List<ExecAction>();
		public List<Trigger> Triggers = new List<Trigger>();

		[XmlAttribute("MaxRunTime")]
		public string MaxRunTimeText
		{
			get { return XmlConvert.ToString(MaxRunTime); }
			set { MaxRunTime = XmlConvert.ToTimeSpan(value); }
		}
	}

	/// <summary>
	/// The Task Scheduler of this machine, as read from its store: its tasks and whether its
	/// service runs. Changes last once Save writes them.
	/// </summary>
	[XmlRoot("TaskScheduler")]
	public class Scheduler
	{
		[XmlAttribute] public bool ServiceRunning;
		public List<ScheduledTask> Tasks = new List<ScheduledTask>();

		/// <summary>
		/// The scheduler's tasks; fails while the service is stopped.
		/// </summary>
		public static Scheduler Connect()
		{
			Scheduler scheduler = Read();
			if (!scheduler.ServiceRunning)
				throw new InvalidOperationException("The Task Scheduler service is not running.");
			return scheduler;
		}

		/// <summary>
		/// The task of this path, whatever its case; null when there is none.
		/// </summary>
		public ScheduledTask this[string name]
		{
			get { return Tasks.Find(task => string.Equals(task.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		static string StorePath
		{
			get
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Stand-ins\Task Scheduler"))
				{
					string path = key == null ? null : (string)key.GetValue("Store");
					if (path == null)
						throw new InvalidOperationException("The Task Scheduler has no store (HKLM\\SOFTWARE\\Stand-ins\\Task Scheduler, Store).");
					return path;
				}
			}
		}

		internal static Scheduler Read()
		{
			string path = StorePath;
			if (!File.Exists(path))
				return new Scheduler();
			using (Stream stream = File.OpenRead(path))
				return (Scheduler)new XmlSerializer(typeof(Scheduler)).Deserialize(stream);
		}

		public void Save()
		{
			using (Stream stream = File.Create(StorePath))
				new XmlSerializer(typeof(Scheduler)).Serialize(stream, this);
		}
	}
}

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7,
	}

	/// <summary>
	/// A service of this machine: the Task Scheduler's ("Schedule"), whose state its store keeps,
	/// or one registered under HKLM\SYSTEM\CurrentControlSet\Services (values DisplayName, Start,
	/// DependOnService), whose state is the key's value Status (a ServiceControllerStatus; Stopped
	/// when there is none). Nothing runs a service's program: a start or stop takes effect at once.
	/// </summary>
	public class ServiceController : IDisposable
	{
		const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

		public ServiceController(string name)
		{
			ServiceName = name;
			if (!IsSchedule && Value("Start", null) == null)
				throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
		}

		public static ServiceController[] GetServices()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
				return Array.ConvertAll(key == null ? new string[0] : key.GetSubKeyNames(), name => new ServiceController(name));
		}

		public string ServiceName { get; }

		bool IsSchedule
		{
			get { return string.Equals(ServiceName, "Schedule", StringComparison.OrdinalIgnoreCase); }
		}

		object Value(string name, object defaultValue)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + ServiceName))
				return key == null ? defaultValue : key.GetValue(name, defaultValue);
		}

		public string DisplayName
		{
			get { return (string)Value("DisplayName", ServiceName); }
		}

		public ServiceController[] ServicesDependedOn
		{
			get { return Array.ConvertAll((string[])Value("DependOnService", new string[0]), name => new ServiceController(name)); }
		}

		public ServiceController[] DependentServices
		{
			get { return Array.FindAll(GetServices(), service => Array.IndexOf((string[])service.Value("DependOnService", new string[0]), ServiceName) >= 0); }
		}

		public ServiceControllerStatus Status
		{
			get
			{
				if (IsSchedule)
					return TaskScheduler.Scheduler.Read().ServiceRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
				return (ServiceControllerStatus)(int)Value("Status", (int)ServiceControllerStatus.Stopped);
			}
		}

		/// <summary>
		/// A disabled service (Start 4) does not start.
		/// </summary>
		public void Start()
		{
			if (Status == ServiceControllerStatus.Running)
				throw new InvalidOperationException("An instance of the service is already running.");
			if ((int)Value("Start", 3) == 4)
				throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.': the service is disabled.");
			SetStatus(ServiceControllerStatus.Running);
		}

		public void Stop()
		{
			if (Status == ServiceControllerStatus.Stopped)
				throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.': the service has not been started.");
			SetStatus(ServiceControllerStatus.Stopped);
		}

		void SetStatus(ServiceControllerStatus status)
		{
			if (IsSchedule)
			{
				TaskScheduler.Scheduler scheduler = TaskScheduler.Scheduler.Read();
				scheduler.ServiceRunning = status == ServiceControllerStatus.Running;
				scheduler.Save();
				return;
			}
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + ServiceName, true))
				key.SetValue("Status", (int)status);
		}

		/// <summary>
		/// Status is read anew at each access, so no value is kept that needs refreshing.
		/// </summary>
		public void Refresh()
		{
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			WaitForStatus(desiredStatus, TimeSpan.MaxValue);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			DateTime start = DateTime.Now;
			while (Status != desiredStatus)
			{
				if (DateTime.Now - start > timeout)
					throw new TimeoutException("Time out has expired and the operation has not been completed.");
				Thread.Sleep(250);
			}
		}

		public void Dispose()
		{
		}
	}
}
