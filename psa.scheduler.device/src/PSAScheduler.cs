using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using psacommon;

namespace psa.scheduler.device
{
	/// <summary>
	/// The list of scheduled tasks of one system user, or of the administrator or the panel
	/// (AdminAliasName, PanelAliasName): an XML file under the cron directory (CRON_DIRECTORY),
	/// whose tasks have ids of their own, mirrored into the Windows Task Scheduler by
	/// PSASchedulerCollection.UpdateSchedules.
	/// </summary>
	public class PSAScheduler : IEnumerable
	{
		/// <summary>
		/// FORMAT_XML keeps the tasks' commands and times; FORMAT_XML2 also their settings (custom
		/// flags, priority, overtime, running time).
		/// </summary>
		public enum DataFileFormat
		{
			FORMAT_XML = 1,
			FORMAT_XML2 = 2,
		}

		public const DataFileFormat PreferedFormat = DataFileFormat.FORMAT_XML2;
		public const string AdminAliasName = "root";
		public const string PanelAliasName = "panel";

		readonly string m_user;
		readonly List<PSASchedulerTask> m_tasks = new List<PSASchedulerTask>();

		/// <summary>
		/// The format that Save writes: the one the list was read in, else the preferred one.
		/// </summary>
		public DataFileFormat DataFormat { get; set; } = PreferedFormat;

		/// <summary>
		/// Whether OuterXml shows the tasks' settings too (as FORMAT_XML2 keeps them).
		/// </summary>
		public bool Extended { get; set; }

		/// <summary>
		/// A denied list keeps its tasks, but none of them is mirrored into the Windows scheduler.
		/// </summary>
		public bool Enable { get; set; } = true;

		PSAScheduler(string user)
		{
			m_user = user;
		}

		/// <summary>
		/// The administrator's list.
		/// </summary>
		public static PSAScheduler Load()
		{
			return Load(AdminAliasName);
		}

		/// <summary>
		/// The user's list; a user who has none yet gets an empty one.
		/// </summary>
		public static PSAScheduler Load(string user)
		{
			string path = SchedulePath(CheckUser(user));
			return File.Exists(path) ? Open(user, path) : new PSAScheduler(user);
		}

		/// <summary>
		/// A list of the user's read from a file of the list's format.
		/// </summary>
		public static PSAScheduler LoadFrom(string user, string fileName)
		{
			return Open(CheckUser(user), fileName);
		}

		internal static PSAScheduler Open(string user, string fileName)
		{
			PSAScheduler cron = new PSAScheduler(user);
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			cron.DataFormat = doc.DocumentElement.GetAttribute("version") == "2" ? DataFileFormat.FORMAT_XML2 : DataFileFormat.FORMAT_XML;
			cron.Enable = doc.DocumentElement.GetAttribute("enabled") != "false";
			foreach (XmlElement task in doc.DocumentElement.SelectNodes("task"))
				cron.Add(PSASchedulerTask.Read(task));
			return cron;
		}

		/// <summary>
		/// The file of the user's list: USER.xml in the cron directory.
		/// </summary>
		public static string SchedulePath(string user)
		{
			return Path.Combine(CronDirectory, user + ".xml");
		}

		internal static string CronDirectory
		{
			get
			{
				string directory = PSAConfig.CronDirectoryPath;
				if (directory == null)
					throw new InvalidOperationException("The cron directory (CRON_DIRECTORY) is not set");
				return directory;
			}
		}

		internal static bool IsAlias(string user)
		{
			return user == AdminAliasName || user == PanelAliasName;
		}

		/// <summary>
		/// Lists belong to the aliases and to the users this machine has (here the accounts of
		/// /etc/passwd); another name is refused.
		/// </summary>
		internal static string CheckUser(string user)
		{
			if (!IsAlias(user) && !Array.Exists(File.ReadAllLines("/etc/passwd"), line => line.Split(':')[0] == user))
				throw new ArgumentException("Unknown user '" + user + "'");
			return user;
		}

		/// <summary>
		/// The path of a task of this list in the Windows Task Scheduler.
		/// </summary>
		internal string WindowsName(string id)
		{
			return PSASchedulerCollection.WindowsFolder + m_user + @"\" + id;
		}

		/// <summary>
		/// Takes from the Windows Task Scheduler, for each task of this list that it holds, whether
		/// the task is enabled and when it starts, as they may have been changed there.
		/// </summary>
		public void RefreshFromWindowsScheduler()
		{
			TaskScheduler.Scheduler windows = TaskScheduler.Scheduler.Connect();
			foreach (PSASchedulerTask task in m_tasks)
			{
				TaskScheduler.ScheduledTask registered = windows[WindowsName(task.Id)];
				if (registered == null)
					continue;
				task.Enable = registered.Enabled ? EnableState.EM_ENABLE : EnableState.EM_DISABLE;
				task.TimeStamps.Clear();
				foreach (TaskScheduler.Trigger trigger in registered.Triggers)
					task.TimeStamps.Add(PSASchedulerTaskItemTimeStamp.FromTrigger(trigger));
			}
		}

		XmlDocument ToXml(bool extended)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("scheduler"));
			root.SetAttribute("version", extended ? "2" : "1");
			root.SetAttribute("enabled", Enable ? "true" : "false");
			foreach (PSASchedulerTask task in m_tasks)
				root.AppendChild(task.ToXml(doc, extended));
			return doc;
		}

		public string OuterXml
		{
			get { return ToXml(Extended).OuterXml; }
		}

		public void Save()
		{
			SaveTo(SchedulePath(m_user));
		}

		public void SaveTo(string fileName)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
			ToXml(DataFormat == DataFileFormat.FORMAT_XML2).Save(fileName);
		}

		public bool Containts(string id)
		{
			return this[id] != null;
		}

		/// <summary>
		/// The task of this id; null when the list has none.
		/// </summary>
		public PSASchedulerTask this[string id]
		{
			get { return m_tasks.Find(task => task.Id == id); }
		}

		public PSASchedulerTask this[int index]
		{
			get { return m_tasks[index]; }
		}

		/// <summary>
		/// Adds the task, in place of the list's task of the same id if there is one.
		/// </summary>
		public void Add(PSASchedulerTask task)
		{
			int index = m_tasks.FindIndex(t => t.Id == task.Id);
			if (index < 0)
				m_tasks.Add(task);
			else
				m_tasks[index] = task;
		}

		public void Remove(PSASchedulerTask task)
		{
			m_tasks.Remove(task);
		}

		public IEnumerator GetEnumerator()
		{
			return m_tasks.GetEnumerator();
		}
	}
}
