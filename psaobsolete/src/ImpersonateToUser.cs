using System;
using Mono.Unix;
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
			UnixUserInfo user = new UnixUserInfo(psa.getUserNameWithoutDomain(userName));
			m_gid = setfsgid((int)user.GroupId);
			m_uid = setfsuid((int)user.UserId);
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
