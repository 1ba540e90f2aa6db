using System;
using System.IO;
using Mono.Unix;

namespace psaobsolete
{
	/// <summary>
	/// Paths, programs and owners of files. Owners are the accounts of this machine, read and set
	/// through its file system (Mono.Posix).
	/// </summary>
	public class FileUtility
	{
		/// <summary>
		/// Whether the file is a program that this system starts: a Windows image (it begins with
		/// "MZ") or, on Unix, a file that may be executed.
		/// </summary>
		public static bool Win32Image(string path)
		{
			using (FileStream stream = File.OpenRead(path))
				if (stream.ReadByte() == 'M' && stream.ReadByte() == 'Z')
					return true;
			return Path.DirectorySeparatorChar == '/'
				&& (Entry(path).FileAccessPermissions & (FileAccessPermissions.UserExecute | FileAccessPermissions.GroupExecute | FileAccessPermissions.OtherExecute)) != 0;
		}

		/// <summary>
		/// The full path of relativePath (written with backslashes) under path.
		/// </summary>
		public static string LongPathName(string path, string relativePath)
		{
			return Path.GetFullPath(Path.Combine(path, relativePath.Replace('\\', Path.DirectorySeparatorChar)));
		}

		/// <summary>
		/// The login of the account that owns the file or folder.
		/// </summary>
		public static string GetOwner(string path)
		{
			return Entry(path).OwnerUser.UserName;
		}

		/// <summary>
		/// Makes the account of this login the owner of the file or folder; its group stays.
		/// </summary>
		public static void SetOwner(string path, string owner)
		{
			Entry(path).SetOwner(new UnixUserInfo(owner).UserId, -1);
		}

		/// <summary>
		/// The file or folder at path, which may be written with backslashes (as MONO_IOMAP reads
		/// them).
		/// </summary>
		internal static UnixFileSystemInfo Entry(string path)
		{
			return UnixFileSystemInfo.GetFileSystemEntry(path.Replace('\\', Path.DirectorySeparatorChar));
		}
	}
}
