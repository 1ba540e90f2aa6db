using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace psaobsolete
{
	/// <summary>
	/// A connection to a Windows host's shares (\\host\IPC$) under other credentials, as the
	/// Windows networking API makes it (mpr.dll); files under \\host\... are then reached with them.
	/// Where there is no Windows networking (Unix), connecting throws.
	/// </summary>
	public class RemoteWinConnection
	{
		public class ConnectionParameters
		{
			public string User;
			public string Password;

			public ConnectionParameters(string user, string password)
			{
				User = user;
				Password = password;
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		class NETRESOURCE
		{
			public int dwScope;
			public int dwType;
			public int dwDisplayType;
			public int dwUsage;
			public string lpLocalName;
			public string lpRemoteName;
			public string lpComment;
			public string lpProvider;
		}

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string userName, int flags);
		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		static extern int WNetCancelConnection2(string name, int flags, bool force);

		string m_remoteName;

		public void ConnectToNetworkResource(string host, ConnectionParameters parameters)
		{
			NETRESOURCE resource = new NETRESOURCE();
			resource.dwType = 0; // RESOURCETYPE_ANY
			resource.lpRemoteName = @"\\" + host + @"\IPC$";
			int error = WNetAddConnection2(resource, parameters.Password, parameters.User, 0);
			if (error != 0)
				throw new Win32Exception(error, "Unable to connect to " + resource.lpRemoteName);
			m_remoteName = resource.lpRemoteName;
		}

		public void CancelNetworkConnection()
		{
			if (m_remoteName == null)
				return;
			WNetCancelConnection2(m_remoteName, 0, true);
			m_remoteName = null;
		}
	}
}
