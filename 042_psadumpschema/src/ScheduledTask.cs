/*
 * Describes one scheduled task: owner login, active flag, command and PHP handler details, and
 * notification settings. Its schedule is given as minute, hour, day of month, month and day of
 * week.
 */
using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Scheduled task <<

	public class ScheduledTask
	{
		[PSAXml( "sys-user-login" )]
		public string sysUserLogin;

		[PSAXml( "is-active" )]
		public CBoolean isActive;

		[PSAXml]
		public string type;

		[PSAXml( "php-handler-id" )]
		public string phpHandlerId;

		[PSAXml( "php-handler-type" )]
		public string phpHandlerType;

		[PSAXml( "php-version" )]
		public string phpVersion;

		[PSAXml]
		public string command;

		[PSAXml]
		public string arguments;

		[PSAXml]
		public string description;

		[PSAXml]
		public string notify;

		[PSAXml( "email-type" )]
		public string emailType;

		[PSAXml]
		public string email;

		/// <summary>
		/// The schedule parts are strings, so their values are not checked as numbers here.
		/// </summary>
		[PSAXml]
		public string minute;

		[PSAXml]
		public string hour;

		[PSAXml( "day-of-month" )]
		public string dayOfMonth;

		[PSAXml]
		public string month;

		[PSAXml( "day-of-week" )]
		public string dayOfWeek;

		/// <summary>
		/// Period is the only unsigned numeric field in the task.
		/// </summary>
		[PSAXml]
		public uint period;
	}

	#endregion
}
