using System.IO;

namespace psaobsolete.LongPath
{
	/// <summary>
	/// File operations for paths of any length. The runtime here has no MAX_PATH limit, so each
	/// call is the System.IO one with the same behaviour, except Directory.Delete, which deletes
	/// recursively.
	/// </summary>
	public static class File
	{
		public static bool Exists(string path) { return System.IO.File.Exists(path); }
		public static FileStream CreateNew(string path) { return new FileStream(path, FileMode.CreateNew); }
		public static StreamWriter CreateText(string path) { return System.IO.File.CreateText(path); }
		public static StreamReader OpenText(string path) { return System.IO.File.OpenText(path); }
		public static void Copy(string source, string destination, bool overwrite) { System.IO.File.Copy(source, destination, overwrite); }
		public static void Move(string source, string destination) { System.IO.File.Move(source, destination); }
		public static void Delete(string path) { System.IO.File.Delete(path); }
	}

	public static class Directory
	{
		public static bool Exists(string path) { return System.IO.Directory.Exists(path); }
		public static DirectoryInfo CreateDirectory(string path) { return System.IO.Directory.CreateDirectory(path); }
		public static string[] GetDirectories(string path, string searchPattern) { return System.IO.Directory.GetDirectories(path, searchPattern); }
		public static void Move(string source, string destination) { System.IO.Directory.Move(source, destination); }
		// The folder with what it holds (a mailbox's spam filter folder, 017).
		public static void Delete(string path) { System.IO.Directory.Delete(path, true); }
	}

	public static class Path
	{
		public static string GetDirectoryName(string path) { return System.IO.Path.GetDirectoryName(path); }
	}
}
