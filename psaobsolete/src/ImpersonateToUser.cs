using System;
using System.IO;
using System.Runtime.InteropServices;

namespace psaobsolete
{
	/// <summary>
	/// Gives the code inside a using block the file access of a local user ("DOMAIN\user" names
	/// the user). Here (Unix) the thread's file-system user and group become the user's
	/// (setfsuid/setfsgid, in force where this process may change them); Dispose gives back the
	/// ones it had. A user this machine does not have throws, as a failed logon does.
	/// </summary>
	public class ImpersonateToUser : IDisposable
	{
		[DllImport("libc")]
		static extern int setfsuid(int uid);
		[DllImport("libc")]
		static extern int setfsgid(int gid);

		int m_uid = -1;
		int m_gid = -1;

		public ImpersonateToUser(string userName)
		{
			string name = userName.Substring(userName.LastIndexOf('\\') + 1);
			foreach (string line in File.ReadAllLines("/etc/passwd"))
			{
				string[] fields = line.Split(':');
				if (fields.Length > 3 && fields[0] == name)
				{
					m_gid = setfsgid(int.Parse(fields[3]));
					m_uid = setfsuid(int.Parse(fields[2]));
					return;
				}
			}
			throw new UnauthorizedAccessException("Unable to impersonate the user " + userName + ": no such user");
		}

		public void Dispose()
		{
			if (m_uid < 0)
				return;
			setfsuid(m_uid);
			setfsgid(m_gid);
			m_uid = -1;
		}
	}
}
