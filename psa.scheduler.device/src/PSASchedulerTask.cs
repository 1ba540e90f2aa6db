using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace psa.scheduler.device
{
	/// <summary>
	/// Marks of the panel's own tasks (CF_ANY: any of them; such a task is kept from the user's
	/// view of a list and kept by "set"), and ConsoleWin: the task runs in a console window.
	/// </summary>
	[Flags]
	public enum CustomFlags : uint
	{
		CF_NONE = 0,
		CF_HIDE = 0x1,
		CF_DAILY_SCRIPT_TASK = 0x2,
		CF_ANY = 0xFFFF,
		ConsoleWin = 0x10000,
	}

	public enum EnableState
	{
		EM_DISABLE = 0,
		EM_ENABLE = 1,
		Disable = EM_DISABLE,
		Enable = EM_ENABLE,
	}

	/// <summary>
	/// The priority class of the task's process.
	/// </summary>
	public enum TaskPriority
	{
		TP_NORMAL = 0x20,
		TP_BELOW_NORMAL = 0x4000,
	}

	/// <summary>
	/// What becomes of a run that lasts longer than the task's running time: it is stopped (Kill),
	/// or it goes on (Wait).
	/// </summary>
	public enum OvertimeFlags
	{
		Kill = 0,
		Wait = 1,
	}

	/// <summary>
	/// A command of a task: a program with its arguments, started in CurrentDirectory.
	/// </summary>
	public class PSASchedulerTaskItem
	{
		public string FileName { get; set; } = "";
		public string Arguments { get; set; } = "";
		public string CurrentDirectory { get; set; } = "";

		public PSASchedulerTaskItem()
		{
		}

		public PSASchedulerTaskItem(string fileName, string arguments)
		{
			FileName = fileName;
			Arguments = arguments;
		}
	}

	/// <summary>
	/// A scheduled task: its commands (the task enumerates them), run one after another at each of
	/// its time stamps.
	/// </summary>
	public class PSASchedulerTask : IEnumerable
	{
		readonly List<PSASchedulerTaskItem> m_items = new List<PSASchedulerTaskItem>();

		public PSASchedulerTask(string id)
		{
			Id = id;
		}

		public string Id { get; }
		public string Description { get; set; } = "";
		/// <summary>
		/// Where the output of a run is mailed.
		/// </summary>
		public string EMail { get; set; } = "";
		public EnableState Enable { get; set; } = EnableState.EM_ENABLE;
		public CustomFlags Custom { get; set; }
		public TaskPriority Priority { get; set; } = TaskPriority.TP_NORMAL;
		public OvertimeFlags Overtime { get; set; }
		/// <summary>
		/// How long a run may last; zero: without limit.
		/// </summary>
		public TimeSpan RunnigTime { get; set; }
		public PSASchedulerTaskItemTimeStamps TimeStamps { get; } = new PSASchedulerTaskItemTimeStamps();

		public void Add(PSASchedulerTaskItem item)
		{
			m_items.Add(item);
		}

		/// <summary>
		/// Removes the commands and the time stamps.
		/// </summary>
		public void Clear()
		{
			m_items.Clear();
			TimeStamps.Clear();
		}

		public IEnumerator GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		/// <summary>
		/// Runs the commands one after another until one fails, as the user: under this account
		/// for the aliases' lists and the account's own, else through runuser. Gives back the exit
		/// code of the last command run and the output of all of them.
		/// </summary>
		public Tuple<int, string> run(string user)
		{
			int exitCode = 0;
			StringBuilder output = new StringBuilder();
			foreach (PSASchedulerTaskItem item in m_items)
			{
				string directory = string.IsNullOrEmpty(item.CurrentDirectory) ? null : item.CurrentDirectory;
				psaobsolete.UtilExecutionResult result = PSAScheduler.IsAlias(user) || user == Environment.UserName
					? psaobsolete.psa.execBinUtil(item.FileName, item.Arguments, directory)
					: psaobsolete.psa.execBinUtil("runuser", "-u " + psacommon.ExecUtils.escapeCmdArgument(user) + " -- /bin/sh -c "
						+ psacommon.ExecUtils.escapeCmdArgument(psaobsolete.ShellCommand.Script(item.FileName, item.Arguments, false)), directory);
				output.Append(result.StdOut).Append(result.StdErr);
				exitCode = result.ExitCode;
				if (exitCode != 0)
					break;
			}
			return Tuple.Create(exitCode, output.ToString());
		}

		/// <summary>
		/// The task as the Windows Task Scheduler registers it.
		/// </summary>
		internal TaskScheduler.ScheduledTask ToWindowsTask(string name, string account)
		{
			TaskScheduler.ScheduledTask task = new TaskScheduler.ScheduledTask
			{
				Name = name,
				Account = account,
				Comment = Description,
				Enabled = Enable == EnableState.EM_ENABLE,
				Priority = (ProcessPriorityClass)Priority,
				MaxRunTime = Overtime == OvertimeFlags.Wait ? TimeSpan.Zero : RunnigTime,
			};
			foreach (PSASchedulerTaskItem item in m_items)
				task.Actions.Add(new TaskScheduler.ExecAction { Path = item.FileName, Arguments = item.Arguments, WorkingDirectory = item.CurrentDirectory });
			foreach (PSASchedulerTaskItemTimeStamp timeStamp in TimeStamps)
				task.Triggers.Add(timeStamp.ToTrigger());
			return task;
		}

		/// <summary>
		/// A task element of a list; one without an id gets a new one.
		/// </summary>
		internal static PSASchedulerTask Read(XmlElement element)
		{
			string id = element.GetAttribute("id");
			PSASchedulerTask task = new PSASchedulerTask(id.Length > 0 ? id : Guid.NewGuid().ToString("B"));
			task.Description = element.GetAttribute("description");
			task.EMail = element.GetAttribute("email");
			task.Enable = element.GetAttribute("enabled") == "false" ? EnableState.EM_DISABLE : EnableState.EM_ENABLE;
			task.Custom = (CustomFlags)Number(element, "custom", 0);
			task.Priority = (TaskPriority)Number(element, "priority", (long)TaskPriority.TP_NORMAL);
			task.Overtime = (OvertimeFlags)Number(element, "overtime", 0);
			if (element.HasAttribute("running-time"))
				task.RunnigTime = XmlConvert.ToTimeSpan(element.GetAttribute("running-time"));
			foreach (XmlElement item in element.SelectNodes("item"))
				task.Add(new PSASchedulerTaskItem(item.GetAttribute("file"), item.GetAttribute("arguments")) { CurrentDirectory = item.GetAttribute("directory") });
			foreach (XmlElement timeStamp in element.SelectNodes("timestamp"))
				task.TimeStamps.Add(PSASchedulerTaskItemTimeStamp.Read(timeStamp));
			return task;
		}

		static long Number(XmlElement element, string name, long value)
		{
			return element.HasAttribute(name) ? long.Parse(element.GetAttribute(name)) : value;
		}

		/// <summary>
		/// The task as a list keeps it; extended: with its settings.
		/// </summary>
		internal XmlElement ToXml(XmlDocument doc, bool extended)
		{
			XmlElement element = doc.CreateElement("task");
			element.SetAttribute("id", Id);
			element.SetAttribute("description", Description);
			element.SetAttribute("email", EMail);
			element.SetAttribute("enabled", Enable == EnableState.EM_ENABLE ? "true" : "false");
			if (extended)
			{
				element.SetAttribute("custom", ((uint)Custom).ToString());
				element.SetAttribute("priority", ((int)Priority).ToString());
				element.SetAttribute("overtime", ((int)Overtime).ToString());
				element.SetAttribute("running-time", XmlConvert.ToString(RunnigTime));
			}
			foreach (PSASchedulerTaskItem item in m_items)
			{
				XmlElement itemElement = (XmlElement)element.AppendChild(doc.CreateElement("item"));
				itemElement.SetAttribute("file", item.FileName);
				itemElement.SetAttribute("arguments", item.Arguments);
				itemElement.SetAttribute("directory", item.CurrentDirectory);
			}
			foreach (PSASchedulerTaskItemTimeStamp timeStamp in TimeStamps)
				element.AppendChild(timeStamp.ToXml(doc));
			return element;
		}
	}
}
