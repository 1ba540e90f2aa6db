using System;
using System.Collections.Generic;
using System.Xml;

namespace psa.scheduler.device
{
	/// <summary>
	/// The kinds of time stamps: every hour, every day, on days of the week, on days of the month,
	/// on a day of one week of the month.
	/// </summary>
	public enum TimeStampKind
	{
		Hourly,
		Daily,
		Weekly,
		Monthly,
		MonthlyByWeek,
	}

	/// <summary>
	/// When a task starts: at each of Minutes past each of Hours (past every hour for Hourly), every
	/// day (Daily), on the week days Days (0 is Sunday) of every Weeks-th week (Weekly), on the
	/// month days Days (Monthly), or on the week day Days of the Week of the month (MonthlyByWeek).
	/// </summary>
	public class PSASchedulerTaskItemTimeStamp
	{
		public TimeStampKind Kind { get; }
		public int[] Minutes { get; }
		public int[] Hours { get; }
		public int[] Days { get; }
		public short Weeks { get; }
		public TaskScheduler.WhichWeek Week { get; }

		PSASchedulerTaskItemTimeStamp(TimeStampKind kind, int[] minutes, int[] hours, int[] days, short weeks, TaskScheduler.WhichWeek week)
		{
			Kind = kind;
			Minutes = minutes ?? new int[0];
			Hours = hours ?? new int[0];
			Days = days ?? new int[0];
			Weeks = weeks;
			Week = week;
		}

		public static PSASchedulerTaskItemTimeStamp Hourly()
		{
			return Hourly(0);
		}

		public static PSASchedulerTaskItemTimeStamp Hourly(int minute)
		{
			return new PSASchedulerTaskItemTimeStamp(TimeStampKind.Hourly, new int[] { minute }, null, null, 1, 0);
		}

		public static PSASchedulerTaskItemTimeStamp Daily()
		{
			return Daily(0, 0);
		}

		public static PSASchedulerTaskItemTimeStamp Daily(int hour, int minute)
		{
			return Daily(new int[] { hour }, new int[] { minute });
		}

		public static PSASchedulerTaskItemTimeStamp Daily(int[] hours, int[] minutes)
		{
			return new PSASchedulerTaskItemTimeStamp(TimeStampKind.Daily, minutes, hours, null, 1, 0);
		}

		/// <summary>
		/// Sundays at midnight.
		/// </summary>
		public static PSASchedulerTaskItemTimeStamp Weekly()
		{
			return Weekly(0, 0, 0);
		}

		public static PSASchedulerTaskItemTimeStamp Weekly(int day, int hour, int minute)
		{
			return Weekly(1, new int[] { day }, new int[] { hour }, new int[] { minute });
		}

		public static PSASchedulerTaskItemTimeStamp Weekly(short weeks, int[] days, int[] hours, int[] minutes)
		{
			return new PSASchedulerTaskItemTimeStamp(TimeStampKind.Weekly, minutes, hours, days, weeks, 0);
		}

		/// <summary>
		/// The first of the month at midnight.
		/// </summary>
		public static PSASchedulerTaskItemTimeStamp Monthly()
		{
			return Monthly(1, 0, 0);
		}

		public static PSASchedulerTaskItemTimeStamp Monthly(int day, int hour, int minute)
		{
			return new PSASchedulerTaskItemTimeStamp(TimeStampKind.Monthly, new int[] { minute }, new int[] { hour }, new int[] { day }, 1, 0);
		}

		public static PSASchedulerTaskItemTimeStamp Monthly(TaskScheduler.WhichWeek week, int day, int hour, int minute)
		{
			return new PSASchedulerTaskItemTimeStamp(TimeStampKind.MonthlyByWeek, new int[] { minute }, new int[] { hour }, new int[] { day }, 1, week);
		}

		internal TaskScheduler.Trigger ToTrigger()
		{
			return new TaskScheduler.Trigger { Kind = Kind.ToString(), Minutes = Minutes, Hours = Hours, Days = Days, Weeks = Weeks, Week = Week };
		}

		internal static PSASchedulerTaskItemTimeStamp FromTrigger(TaskScheduler.Trigger trigger)
		{
			return new PSASchedulerTaskItemTimeStamp((TimeStampKind)Enum.Parse(typeof(TimeStampKind), trigger.Kind), trigger.Minutes, trigger.Hours, trigger.Days, trigger.Weeks, trigger.Week);
		}

		internal static PSASchedulerTaskItemTimeStamp Read(XmlElement element)
		{
			return new PSASchedulerTaskItemTimeStamp((TimeStampKind)Enum.Parse(typeof(TimeStampKind), element.GetAttribute("kind")),
				Numbers(element.GetAttribute("minutes")), Numbers(element.GetAttribute("hours")), Numbers(element.GetAttribute("days")),
				element.HasAttribute("weeks") ? short.Parse(element.GetAttribute("weeks")) : (short)1,
				(TaskScheduler.WhichWeek)(element.HasAttribute("week") ? int.Parse(element.GetAttribute("week")) : 0));
		}

		static int[] Numbers(string text)
		{
			return Array.ConvertAll(text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), int.Parse);
		}

		internal XmlElement ToXml(XmlDocument doc)
		{
			XmlElement element = doc.CreateElement("timestamp");
			element.SetAttribute("kind", Kind.ToString());
			element.SetAttribute("minutes", string.Join(",", Minutes));
			element.SetAttribute("hours", string.Join(",", Hours));
			element.SetAttribute("days", string.Join(",", Days));
			element.SetAttribute("weeks", Weeks.ToString());
			element.SetAttribute("week", ((int)Week).ToString());
			return element;
		}
	}

	public class PSASchedulerTaskItemTimeStamps : List<PSASchedulerTaskItemTimeStamp>
	{
	}
}
