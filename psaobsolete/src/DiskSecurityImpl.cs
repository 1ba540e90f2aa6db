using System;
using System.IO;
using Mono.Unix;

namespace psaobsolete
{
	/// <summary>
	/// What a handler tells a security check: go on (Ok, Continue) or stop (Canceled, Stop).
	/// </summary>
	public enum CallbackResult
	{
		Ok = 0,
		Continue = Ok,
		Canceled = 1,
		Stop = Canceled
	}

	/// <summary>
	/// CreateMissedFolders makes a checked folder that is missing; ReplaceSecurity and Fix set
	/// the right security where it is wrong (without them it is only reported).
	/// </summary>
	[Flags]
	public enum CheckFlags
	{
		None = 0,
		CreateMissedFolders = 1,
		ReplaceSecurity = 2,
		Fix = 4
	}

	public enum ErrorType
	{
		AccessDenied,
		IOError
	}

	public delegate CallbackResult DiskSecurityErrorDelegate(ErrorType type, string path, string errorDetails, bool logOnly);
	public delegate CallbackResult DiskSecurityItemDelegate(string path, bool isDir);
	public delegate CallbackResult DiskSecurityWrongDelegate(string path, bool isDir);

	/// <summary>
	/// Checks and sets the security of the panel's folders and of disks, here on the file modes of
	/// this machine: a file or folder is wrongly secured when anyone may write to it (a folder
	/// with the sticky bit, such as /tmp, excepted: there each user keeps to their own files).
	/// Symbolic links are not followed. Each item is announced (Item), a wrong one reported
	/// (WrongSecurity), a failure reported (Error); a handler that answers Canceled stops the check.
	/// </summary>
	public class DiskSecurityImpl
	{
		public event DiskSecurityErrorDelegate Error;
		public event DiskSecurityItemDelegate Item;
		public event DiskSecurityWrongDelegate WrongSecurity;

		/// <summary>
		/// The folder and everything in it.
		/// </summary>
		public void CheckDirectorySecurity(string path, CheckFlags flags)
		{
			if ((flags & CheckFlags.CreateMissedFolders) != 0)
				Directory.CreateDirectory(path);
			Check(FileUtility.Entry(path), flags, true);
		}

		/// <summary>
		/// The root folder of a disk, whose security the folders on it inherit.
		/// </summary>
		public void CheckDiskSecurity(string root, CheckFlags flags)
		{
			Check(FileUtility.Entry(root), flags, false);
		}

		bool Check(UnixFileSystemInfo item, CheckFlags flags, bool recurse)
		{
			bool isDir = item.IsDirectory;
			try
			{
				if (Item != null && Item(item.FullName, isDir) != CallbackResult.Ok)
					return false;
				if (IsWrong(item))
				{
					if (WrongSecurity != null && WrongSecurity(item.FullName, isDir) != CallbackResult.Ok)
						return false;
					if ((flags & (CheckFlags.ReplaceSecurity | CheckFlags.Fix)) != 0)
						Secure(item);
				}
				if (recurse && isDir)
					foreach (UnixFileSystemInfo entry in ((UnixDirectoryInfo)item).GetFileSystemEntries())
						if (!entry.IsSymbolicLink && !Check(entry, flags, true))
							return false;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return Error == null || Error(ex is IOException ? ErrorType.IOError : ErrorType.AccessDenied, item.FullName, ex.Message, false) == CallbackResult.Ok;
			}
			return true;
		}

		internal static bool IsWrong(UnixFileSystemInfo item)
		{
			return (item.FileAccessPermissions & FileAccessPermissions.OtherWrite) != 0
				&& !(item.IsDirectory && (item.FileSpecialAttributes & FileSpecialAttributes.Sticky) != 0);
		}

		internal static void Secure(UnixFileSystemInfo item)
		{
			item.FileAccessPermissions &= ~FileAccessPermissions.OtherWrite;
		}
	}
}
