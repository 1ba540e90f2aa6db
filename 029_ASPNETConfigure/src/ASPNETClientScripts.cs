/*
 * Checks and installs ASP.NET client script files by mirroring the framework version's
 * ASP.NETClientFiles folder into a versioned folder under a site's script path. Both public
 * operations resolve source and destination through the two path helpers, then list files as paths
 * relative to those roots with a breadth-first directory walk. The check compares the two lists by
 * name, and the install copies each source file across, creating folders as needed.
 */
using System;
using System.IO;
using System.Collections;

namespace ASPNETConfigure {
	public class ASPNETClientScripts {
		
		public static string getSourcePath(Version ver) {
			return Path.Combine(ASPNETConfiguration.getFrameworkVerPath(ver), @"ASP.NETClientFiles\");
		}

		public static string getDestinationPath(string siteRootPath, 
												string scriptPath, 
												Version ver) 
		{
			Version aspVer = ASPNETConfiguration.convertAspNetVer(ver, true);

			string s_scriptPath = scriptPath.Replace('/', '\\');
			// scriptPath must be non-empty, or indexing fails; dropping a leading backslash keeps
			// Path.Combine from treating it as rooted and discarding siteRootPath.
			if (s_scriptPath[0] == '\\') s_scriptPath = s_scriptPath.Remove(0, 1);
			
			string path = Path.Combine(siteRootPath, s_scriptPath);
			path = Path.Combine(path, @"system_web\");
			if (aspVer.Major == 1 && aspVer.Minor == 0) {
				path += string.Format(@"{0}_{1}_{2}_{3}\",
										aspVer.Major,
										aspVer.Minor,
										aspVer.Build,
										aspVer.Revision);
			}
			else {
				path += string.Format(@"{0}_{1}_{2}\",
										aspVer.Major,
										aspVer.Minor,
										aspVer.Build);
			}
			return path;
		}

		private static ArrayList buildFilesList(string path) {
			// Both roots end in a backslash, so cutting this many characters yields relative paths
			// such as "sub\a.js" with no leading separator.
			int offset = path.Length;
			ArrayList list = new ArrayList();
			ArrayList stack = new ArrayList();
			
			stack.Add("");           // root path for 'path' directory
			// The list acts as a FIFO queue, since the head is processed and then removed, so
			// folders are visited level by level.
			while (stack.Count != 0) {
				string subpath = (string)stack[0];
				string fullPath = Path.Combine(path, subpath);		// full path

				string[] dirs = Directory.GetDirectories(fullPath);
				foreach (string dir in dirs) {
					string subDir = dir.Substring(offset);
					stack.Add(subDir);
				}

				string[] files = Directory.GetFiles(fullPath);
				foreach (string file in files) {
					list.Add(file.Substring(offset));
				}
				
				stack.RemoveAt(0);
			}

			return list;
		}

		public static bool checkClientScripts(string siteRootPath, 
												string scriptPath, 
												Version ver)
		{
			string srcPath		= ASPNETClientScripts.getSourcePath(ver);
			string destPath		= ASPNETClientScripts.getDestinationPath(siteRootPath, 
																		scriptPath, 
																		ver);
			
			if (!Directory.Exists(destPath)) return false;

			ArrayList srcFileList		= buildFilesList(srcPath);
			ArrayList destFileList		= buildFilesList(destPath);
			
			if (srcFileList.Count != destFileList.Count) return false;

			int i;
			for (i=0; i<srcFileList.Count; i++) {
				// Lowercasing then sorting makes the match case-insensitive and independent of
				// enumeration order; only names are compared, not file contents.
				srcFileList[i] = ((string)srcFileList[i]).ToLower();
				destFileList[i] = ((string)destFileList[i]).ToLower();
			}
			srcFileList.Sort();
			destFileList.Sort();

			bool r = true;
			for (i=0; i<srcFileList.Count && r; i++) {
				r = ((string)srcFileList[i] == (string)destFileList[i]);
			}

			return (r == true);
		}

		public static void installClientScripts(string siteRootPath, 
												string scriptPath, 
												Version ver)
		{
			string srcPath		= ASPNETClientScripts.getSourcePath(ver);
			string destPath		= ASPNETClientScripts.getDestinationPath(siteRootPath, 
																		scriptPath, 
																		ver);
			ArrayList srcFileList = buildFilesList(srcPath);

			if (!Directory.Exists(destPath)) Directory.CreateDirectory(destPath);

			foreach (string fileName in srcFileList) {
				// get destination file's path
				string dir = String.Concat(
										destPath, 
										Path.GetDirectoryName(fileName)
										);

				// create directory if not exist
				if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

				// copy file
				File.Copy(
						srcPath + fileName, 
						destPath + fileName, 
						true
						);
			}
		}
	}
}
