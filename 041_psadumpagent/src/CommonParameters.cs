/*
 * Holds notification e-mail settings, a verbosity level defaulting to 5 and an event log source
 * name.
 */
namespace psadumpagent
{
	/// <summary>
	/// Summary description for CommonParameters.
	/// </summary>
	public class CommonParameters
	{		
		public string m_notificationEMail;
		public string m_notificationFromEMail;
		public string m_notificationSubject;
		public int m_verboseLevel = 5;
		public string m_eventLogSource = "Zalnotor BU";
		
	}
}
