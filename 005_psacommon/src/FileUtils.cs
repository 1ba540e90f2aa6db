using System;
using psaobsolete.LongPath;

using FileAttributes = System.IO.FileAttributes;

namespace psacommon
{
	/// <summary>
	/// Some useful File system routines
	/// 
	/// HISTORY:
	/// - 24-Aug-2005: added CopyDirectory
	/// - 24-Aug-2005: added CreateUniqueName
	/// </summary>
	public class FileUtils
	{
		/// <summary>
		/// Generate unique name security for multi-threaded multi-process usage
		/// </summary>
		/// <param name="prefix">
		///	mask to generate name for.
		///	Should be in format "C:\temp\psaurl_temp[*].tmp"
		/// C:\temp - the directory within which the file is created
		///	psaurl_temp[ - mask for free file name search
		/// * - free file name placeholder
		///	] - end of free file name search session
		/// .tmp - suffix
		/// </param>
		/// <param name="suffix">
		/// The generated name suffix
		/// </param>
		/// <returns>
		/// The string in form mask[number]suffix
		/// where the number is index of the first unexisted file in the specified directory
		/// </returns>
		public static string CreateUniqueName(string prefix, string suffix)
		{
			// generate first not exist files
			for(int i=1; i<1000000; i++)
			{
				// For example, prefix C:\temp\x, suffix .tmp and i=3 give C:\temp\x[3].tmp.
				// Indexes 1 through 999999 are tried.
				string fname = prefix+String.Format("[{0}]",i)+suffix;
				string dirname = Path.GetDirectoryName(fname);

				// A missing directory fails at once instead of running through every index.
				if(!Directory.Exists(dirname))
				{
					throw new System.IO.DirectoryNotFoundException("Unable generate the unique file name by template "+prefix+"[*]"+suffix+": directory "+dirname+" does not exist");
				}

				if(!File.Exists(fname))
				{
					try
					{
						// Try to create file
						using (psaobsolete.LongPath.File.CreateNew(fname)) 
						{
							return fname;
						}

					}
					catch(System.IO.IOException )
					{
					}
				}
			}

			throw new System.IO.FileNotFoundException("Unable generate the unique file name by template "+prefix+"[*]"+suffix);
		}

		public static void CopyDirectory(string source, string destination)
		{
			CopyDirectory(source, destination, false);
		}

		/// <summary>
		/// Destination folders are created as needed. Each level copies its files first, then
		/// recurses into subfolders. When overwrite is false, File.Copy throws on an existing
		/// target file.
		/// </summary>
		public static void CopyDirectory(string source, string destination, bool overwrite)
		{
			if (!System.IO.Directory.Exists(source))
			{
				throw new System.IO.DirectoryNotFoundException(source);
			}

			// create the destination...
			System.IO.Directory.CreateDirectory(destination);
			// copy all of the files...

			foreach (string file in System.IO.Directory.GetFiles(source))
			{
				System.IO.File.Copy(file, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(file)), overwrite);
			}

			// for each subdirectory, recurse for that directory...
			foreach (string subDirectory in System.IO.Directory.GetDirectories(source))
				CopyDirectory(subDirectory,
					System.IO.Path.Combine(destination,
					System.IO.Path.GetFileName(subDirectory)), overwrite);
		}
	}
}
