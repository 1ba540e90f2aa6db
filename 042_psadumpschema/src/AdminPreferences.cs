/*
 * Groups the administrator's preference data: the admin password, personal info entries, cron
 * text, scheduled tasks under a scheduled-tasks container, and descriptions.
 */
using System.Collections.Generic;
using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Admin preferences <<

	public class AdminPreferences
	{
		[PSAXmlElement( "admin-password" )]
		public string adminPassword;

		[PSAXmlElement]
		public List<PInfo> pinfo;

		[PSAXmlElement]
		public string cron;

		[PSAXmlContainerElement( "scheduled-tasks", "scheduled-task", true )]
		public List<ScheduledTask> scheduledTasks;

		[PSAXmlElement( "descriptions" )]
		public Descriptions descriptions;
	}
	
	#endregion
}
