/*
 * Reads backup flags from Config. DebugMode starts from the integer Debug value, where nonzero
 * means on. It stays false if that value is not an int or if reading it throws.
 */
using System;
using ixvarel;
using psadumpschema;

namespace psadumpagent
{
	/// <summary>
	/// Summary description for BackupConfig.
	/// </summary>
	public static class BackupConfig
	{	
		private static bool m_DebugMode;
		
		static BackupConfig()
		{
			try
			{				
				m_DebugMode = false;
				
				object v;
				v = Config.GetValue("Debug");
				if(v is int)
				{
					int i = (int)v;
					m_DebugMode = i!=0;
				}
			}
			catch
			{}
		}
		
		public static bool DebugMode
		{
			get
			{
				return m_DebugMode;
			}
			set
			{
				m_DebugMode = value;
			}
		}

		public static bool DumpMsSqlToScript
		{
			get
			{
				// An absent value means true, and only "false" turns it off, ignoring case and
				// surrounding spaces.
				string v = Config.GetValue("DumpMsSqlToScript") as string;
				if (v == null)
					return true;
				return v.Trim().ToLower() != "false";
			}
		}
	}
}
