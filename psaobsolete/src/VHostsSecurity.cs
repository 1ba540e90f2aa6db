using System;
using Mono.Unix;

namespace psaobsolete
{
	public delegate CallbackResult ProcessNameDelegate(string path, bool directory);
	public delegate CallbackResult ExceptionDelegate(string details, bool logOnly);

	/// <summary>
	/// Checks and sets the security of a site's or a web user's folder (the path given), on the
	/// rule of DiskSecurityImpl: nothing in it may be written by anyone. Each item is announced
	/// (Progress), each wrongly secured one reported (SecurityException) and, unless the flags say
	/// Test, set right; an account that this machine lacks is an Error.
	/// </summary>
	public class VHostsSecurity : IDisposable
	{
		/// <summary>
		/// A site (Domain, HT_SITE) or a web user's folder in one (Webuser, HT_WEBUSER).
		/// </summary>
		public enum HostingType
		{
			HOSTING = 0,
			Domain = HOSTING,
			HT_SITE = HOSTING,
			Webuser = 1,
			HT_WEBUSER = Webuser
		}

		[Flags]
		public enum CheckPermissionsFlags
		{
			None = 0,
			Test = 1
		}

		public event ProcessNameDelegate Progress;
		public event ProcessNameDelegate SecurityException;
		public event ExceptionDelegate Warning;
		public event ExceptionDelegate Error;

		readonly string path;

		public VHostsSecurity(string path)
		{
			this.path = path;
		}

		/// <summary>
		/// The folder and everything in it, for the site's account (userName) or the web user's
		/// (userName, with the site's account parentUser).
		/// </summary>
		public void CheckPermissions(HostingType type, string userName, string parentUser, CheckPermissionsFlags flags)
		{
			foreach (string user in new string[] { userName, parentUser })
			{
				try
				{
					if (user != null)
						new UnixUserInfo(user);
				}
				catch (ArgumentException)
				{
					if (Error != null)
						Error(string.Format("The account {0} of {1} does not exist.", user, path), false);
					return;
				}
			}
			Check(FileUtility.Entry(path), flags, true);
		}

		/// <summary>
		/// A frame-forwarding site has its folder only.
		/// </summary>
		public void CheckFrameForwardingPermissions(CheckPermissionsFlags flags)
		{
			Check(FileUtility.Entry(path), flags, false);
		}

		void Check(UnixFileSystemInfo item, CheckPermissionsFlags flags, bool recurse)
		{
			if (Progress != null)
				Progress(item.FullName, item.IsDirectory);
			if (DiskSecurityImpl.IsWrong(item))
			{
				if (SecurityException != null)
					SecurityException(item.FullName, item.IsDirectory);
				if ((flags & CheckPermissionsFlags.Test) == 0)
					DiskSecurityImpl.Secure(item);
			}
			if (recurse && item.IsDirectory)
				foreach (UnixFileSystemInfo entry in ((UnixDirectoryInfo)item).GetFileSystemEntries())
					if (!entry.IsSymbolicLink)
						Check(entry, flags, true);
		}

		public void Dispose()
		{
		}
	}
}
