using System;
using System.Collections.Generic;
using System.IO;

namespace psa.scheduler.device
{
	/// <summary>
	/// All the lists of the cron directory, and their mirror in the Windows Task Scheduler: each
	/// task of an enabled list is registered there as \psa\USER\ID, run as the user (as SYSTEM for
	/// the aliases' lists).
	/// </summary>
	public class PSASchedulerCollection
	{
		internal const string WindowsFolder = @"\psa\";

		static IEnumerable<string> Users
		{
			get
			{
				if (!Directory.Exists(PSAScheduler.CronDirectory))
					return new string[0];
				return Array.ConvertAll(Directory.GetFiles(PSAScheduler.CronDirectory, "*.xml"), Path.GetFileNameWithoutExtension);
			}
		}

		public void RemoveScheduler(string user)
		{
			File.Delete(PSAScheduler.SchedulePath(user));
		}

		public void RemoveAll()
		{
			foreach (string user in Users)
				RemoveScheduler(user);
		}

		/// <summary>
		/// The user's list becomes the new user's; it fails when the new user has one already.
		/// </summary>
		public void RenameScheduler(string user, string newUser)
		{
			string path = PSAScheduler.SchedulePath(user);
			if (File.Exists(path))
				File.Move(path, PSAScheduler.SchedulePath(PSAScheduler.CheckUser(newUser)));
		}

		/// <summary>
		/// Makes the Windows Task Scheduler hold the tasks of the enabled lists, as they are now, and
		/// no other task of its folder \psa\.
		/// </summary>
		public void UpdateSchedules()
		{
			TaskScheduler.Scheduler windows = TaskScheduler.Scheduler.Connect();
			windows.Tasks.RemoveAll(task => task.Name.StartsWith(WindowsFolder, StringComparison.OrdinalIgnoreCase));
			foreach (string user in Users)
			{
				PSAScheduler cron = PSAScheduler.Open(user, PSAScheduler.SchedulePath(user));
				if (!cron.Enable)
					continue;
				foreach (PSASchedulerTask task in cron)
					windows.Tasks.Add(task.ToWindowsTask(cron.WindowsName(task.Id), PSAScheduler.IsAlias(user) ? "SYSTEM" : user));
			}
			windows.Save();
		}
	}
}
