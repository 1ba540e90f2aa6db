using System.Collections.Generic;
using System.IO;

namespace psaobsolete
{
	/// <summary>
	/// A disk of this machine as WMI's class Win32_LogicalDisk describes it, with the members that
	/// are used, read from the machine's drives (DriveInfo).
	/// </summary>
	public class LogicalDisk
	{
		public enum DriveTypeValues
		{
			Unknown = 0,
			No_Root_Directory = 1,
			Removable_Disk = 2,
			Local_Disk = 3,
			Network_Drive = 4,
			Compact_Disc = 5,
			RAM_Disk = 6
		}

		public class LogicalDiskCollection : List<LogicalDisk>
		{
		}

		readonly DriveInfo drive;

		LogicalDisk(DriveInfo drive)
		{
			this.drive = drive;
		}

		public static LogicalDiskCollection GetInstances()
		{
			LogicalDiskCollection disks = new LogicalDiskCollection();
			foreach (DriveInfo drive in DriveInfo.GetDrives())
				disks.Add(new LogicalDisk(drive));
			return disks;
		}

		/// <summary>
		/// The drive ("C:"), or the folder a Unix file system is mounted on ("/", "/home").
		/// </summary>
		public string Name
		{
			get { return drive.Name.Length > 1 ? drive.Name.TrimEnd('\\', '/') : drive.Name; }
		}

		public bool IsDriveTypeNull
		{
			get { return false; }
		}

		public DriveTypeValues DriveType
		{
			get { return (DriveTypeValues)drive.DriveType; }
		}

		public bool IsSizeNull
		{
			get { return !drive.IsReady; }
		}

		public ulong Size
		{
			get { return (ulong)drive.TotalSize; }
		}

		public ulong FreeSpace
		{
			get { return (ulong)drive.TotalFreeSpace; }
		}

		public string FileSystem
		{
			get { return drive.IsReady ? drive.DriveFormat : null; }
		}
	}
}
