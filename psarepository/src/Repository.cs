using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace psarepository
{
	/// <summary>
	/// The dump repository, kept in a local folder. Content is packed into zip files, split into
	/// volumes of at most the split size (name.zip.001, name.zip.002, ...; one volume keeps the
	/// name). While a transaction is open, everything is written into a folder of its own beside
	/// the dumps (.transaction-*), whose contents are moved into the repository on commit and
	/// which is deleted on rollback; reads see the transaction's files first.
	/// </summary>
	public class Repository
	{
		private const string TransactionPrefix = ".transaction-";

		/// <summary>
		/// Open transactions by repository folder, so that another Repository on the same folder
		/// (an exporter's source) reads what the transaction has written.
		/// </summary>
		private static readonly Dictionary<string, string> s_transactions = new Dictionary<string, string>();

		private readonly bool m_verbose;
		private string m_root;
		private string m_transaction;

		public Repository(bool verbose)
			: this(IntPtr.Zero, verbose)
		{
		}

		public Repository(IntPtr logger, bool verbose)
		{
			m_verbose = verbose;
		}

		#region Connection

		/// <summary>
		/// The panel's dump folder (DUMP_D); null when it is not set.
		/// </summary>
		public static string getDumpDirectory()
		{
			return psaobsolete.psa.getInstance()["DUMP_D"];
		}

		/// <summary>
		/// Splits an URL or path into its folder and file name: "d/x.zip" gives "d" and "x.zip";
		/// one ending in a separator, or naming an existing folder, gives no file name.
		/// </summary>
		public static void DecomposeUrl(string url, ref string repository, ref string file)
		{
			string trimmed = url.TrimEnd('/', '\\');
			if (trimmed.Length != url.Length || Directory.Exists(url))
			{
				repository = trimmed;
				file = string.Empty;
				return;
			}
			int slash = trimmed.LastIndexOfAny(new char[] { '/', '\\' });
			repository = slash < 0 ? string.Empty : trimmed.Substring(0, slash);
			file = trimmed.Substring(slash + 1);
		}

		public void Connect(string url, string login, string password)
		{
			Connect(url, login, password, false);
		}

		/// <summary>
		/// Opens the repository folder, made when missing. Only local folders (a path or file://)
		/// are kept here; another scheme (ftp://, ext://) throws NotSupportedException.
		/// </summary>
		public void Connect(string url, string login, string password, bool passiveMode)
		{
			if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
				url = new Uri(url).LocalPath;
			else if (Regex.IsMatch(url, @"^[A-Za-z][A-Za-z0-9+.-]+://"))
				throw new NotSupportedException(string.Format("The repository '{0}' is not a local folder", url));
			m_root = Path.GetFullPath(url.Replace('\\', Path.DirectorySeparatorChar));
			Directory.CreateDirectory(m_root);
		}

		public void ConnectToStd(string url, string login, string password)
		{
			Connect(url, login, password, false);
		}

		/// <summary>
		/// A repository that native code opened is not available here.
		/// </summary>
		public void ConnectToExists(IntPtr repository)
		{
			throw new NotSupportedException("A repository opened by native code cannot be joined");
		}

		public string GetTransportName()
		{
			return "local";
		}

		public string RootPath
		{
			get { return m_root; }
		}

		#endregion

		#region Transactions

		public void BeginTransaction()
		{
			if (m_transaction != null)
				throw new InvalidOperationException("A transaction is already open");
			m_transaction = Path.Combine(m_root, TransactionPrefix + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_transaction);
			lock (s_transactions)
				s_transactions[m_root] = m_transaction;
		}

		public void CommitTransaction()
		{
			if (m_transaction == null)
				throw new InvalidOperationException("No transaction is open");
			moveInto(m_transaction, m_root);
			endTransaction();
		}

		public void RollbackTransaction()
		{
			if (m_transaction != null)
				endTransaction();
		}

		private void endTransaction()
		{
			lock (s_transactions)
				s_transactions.Remove(m_root);
			if (Directory.Exists(m_transaction))
				Directory.Delete(m_transaction, true);
			m_transaction = null;
		}

		/// <summary>
		/// Moves each entry of from into to: a folder that to lacks is renamed into it, one it has
		/// is merged.
		/// </summary>
		private static void moveInto(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string dir in Directory.GetDirectories(from))
			{
				string target = Path.Combine(to, Path.GetFileName(dir));
				if (Directory.Exists(target))
					moveInto(dir, target);
				else
					Directory.Move(dir, target);
			}
			foreach (string file in Directory.GetFiles(from))
			{
				string target = Path.Combine(to, Path.GetFileName(file));
				if (File.Exists(target))
					File.Delete(target);
				File.Move(file, target);
			}
		}

		#endregion

		#region Paths

		private static string relative(string path)
		{
			return (path ?? string.Empty).Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Where a file of the repository is written: into the open transaction, if any.
		/// </summary>
		private string target(string path)
		{
			string full = Path.Combine(m_transaction ?? m_root, relative(path));
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			return full;
		}

		/// <summary>
		/// Where a file of the repository is read: from an open transaction on this folder or on a
		/// folder above it, if the file is there.
		/// </summary>
		private string existing(string path)
		{
			string full = Path.Combine(m_root, relative(path));
			lock (s_transactions)
				foreach (KeyValuePair<string, string> transaction in s_transactions)
					if (full.StartsWith(transaction.Key + Path.DirectorySeparatorChar))
					{
						string staged = transaction.Value + full.Substring(transaction.Key.Length);
						if (File.Exists(staged))
							return staged;
					}
			return full;
		}

		public void Put(string srcFile, string dstPath)
		{
			File.Copy(srcFile, target(dstPath), true);
		}

		/// <summary>
		/// A full path of a file of the repository, for reading.
		/// </summary>
		public string GetFilePath(string path)
		{
			return existing(path);
		}

		#endregion

		#region Packing

		/// <summary>
		/// Packs the folder (or the file) src into the zip dst, a path in the repository; include
		/// and exclude are wildcard patterns of paths relative to src (a pattern naming a folder
		/// takes what is under it), null for all and none. Returns the size of what was packed;
		/// the volumes' names (in dst's folder) and sizes are added to the lists. The user and
		/// password of a Windows account that reads the files are not used here.
		/// </summary>
		public long Pack(string src, string dst, string[] include, string[] exclude, int level, long splitSize,
			List<string> volumeNames, List<long> volumeSizes, string user, string password)
		{
			List<string> files = listFiles(src).Where(f => (include == null || include.Length == 0 || matches(f, include))
				&& (exclude == null || !matches(f, exclude))).ToList();
			return pack(src, files, dst, level, splitSize, volumeNames, volumeSizes);
		}

		/// <summary>
		/// Packs the files that a listing names (a line each: the path relative to src, then tab
		/// separated its type f or d, ...; see DumpDirectoryListing).
		/// </summary>
		public long Pack(string src, string dst, string listingFile, int level, long splitSize,
			List<string> volumeNames, List<long> volumeSizes, string user, string password)
		{
			return pack(src, readListing(listingFile).Select(e => e[0]).ToList(), dst, level, splitSize, volumeNames, volumeSizes);
		}

		/// <summary>
		/// Packs the files of the listing that are new or changed since the last index (its path,
		/// or empty for a full pack), writes the index of this pack to outIndexFile and adds to
		/// dependencies the files of earlier dumps that hold the unchanged ones.
		/// </summary>
		public long PackIncrementally(string listingFile, string lastIndexPath, string lastIncrementFile, string outIndexFile,
			string src, string dst, SortedSet<string> dependencies, List<string> excludes, int level, long splitSize,
			List<string> volumeNames, List<long> volumeSizes, string user, string password)
		{
			List<string> changed = buildIndex(listingFile, lastIndexPath, dst, outIndexFile, dependencies, excludes);
			return pack(src, changed, dst, level, splitSize, volumeNames, volumeSizes);
		}

		/// <summary>
		/// As PackIncrementally without packing: the changed files' paths go to
		/// outChangedFileList, a line each.
		/// </summary>
		public void CreateChangedFilesListAndCurrentBackupIndex(string listingFile, string lastIndexPath, string lastIncrementFile,
			string dstFilePath, string outChangedFileList, string outIndexFile, SortedSet<string> dependencies, string objectId,
			List<string> excludes)
		{
			File.WriteAllLines(outChangedFileList, buildIndex(listingFile, lastIndexPath, dstFilePath, outIndexFile, dependencies, excludes));
		}

		private static IEnumerable<string[]> readListing(string listingFile)
		{
			return File.ReadAllLines(listingFile).Where(l => l.Length != 0).Select(l => l.Split('\t'))
				.Where(e => e.Length < 2 || e[1] != "d");
		}

		/// <summary>
		/// An index is gzipped text, a line a file: path, size, modification time and the
		/// repository file that holds it, tab separated.
		/// </summary>
		private static List<string> buildIndex(string listingFile, string lastIndexPath, string dst, string outIndexFile,
			SortedSet<string> dependencies, List<string> excludes)
		{
			Dictionary<string, string[]> last = new Dictionary<string, string[]>();
			if (!string.IsNullOrEmpty(lastIndexPath) && File.Exists(lastIndexPath))
				foreach (string line in readIndex(lastIndexPath))
				{
					string[] e = line.Split('\t');
					last[e[0]] = e;
				}
			List<string> changed = new List<string>();
			using (StreamWriter index = new StreamWriter(new GZipStream(File.Create(outIndexFile), CompressionMode.Compress), new UTF8Encoding(false)))
				foreach (string[] entry in readListing(listingFile))
				{
					if (excludes != null && matches(entry[0], excludes.ToArray()))
						continue;
					string size = entry.Length > 2 ? entry[2] : "", mtime = entry.Length > 3 ? entry[3] : "";
					string[] old;
					string holder = dst;
					if (last.TryGetValue(entry[0], out old) && old[1] == size && old[2] == mtime)
					{
						holder = old[3];
						dependencies?.Add(holder);
					}
					else
						changed.Add(entry[0]);
					index.Write(string.Join("\t", entry[0], size, mtime, holder) + "\n");
				}
			return changed;
		}

		private static IEnumerable<string> readIndex(string path)
		{
			using (StreamReader reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
				return reader.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// The files under a folder as relative paths with '/'; a file alone as its name.
		/// </summary>
		private static IEnumerable<string> listFiles(string src)
		{
			if (File.Exists(src))
				return new string[] { Path.GetFileName(src) };
			return Directory.GetFiles(src, "*", SearchOption.AllDirectories)
				.Select(f => f.Substring(src.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
		}

		/// <summary>
		/// True when a pattern (* and ? wildcards) matches the path or one of its folders.
		/// </summary>
		private static bool matches(string path, string[] patterns)
		{
			foreach (string pattern in patterns)
			{
				Regex regex = new Regex("^" + Regex.Escape(pattern.Replace('\\', '/').Trim('/')).Replace(@"\*", ".*").Replace(@"\?", ".") + "(/.*)?$");
				if (regex.IsMatch(path))
					return true;
			}
			return false;
		}

		private long pack(string src, List<string> files, string dst, int level, long splitSize,
			List<string> volumeNames, List<long> volumeSizes)
		{
			bool single = File.Exists(src);
			string zip = target(dst);
			long size = 0;
			using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
				foreach (string file in files)
				{
					string path = single ? src : Path.Combine(src, file.Replace('/', Path.DirectorySeparatorChar));
					archive.CreateEntryFromFile(path, file, level == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
					size += new FileInfo(path).Length;
				}
			foreach (string volume in split(zip, splitSize))
			{
				volumeNames.Add(Path.GetFileName(volume));
				volumeSizes.Add(new FileInfo(volume).Length);
			}
			return size;
		}

		/// <summary>
		/// Cuts the file into volumes of at most splitSize bytes (file.001, file.002, ...) when it
		/// is larger; returns the volumes, or the file itself.
		/// </summary>
		internal static List<string> split(string file, long splitSize)
		{
			List<string> volumes = new List<string>();
			if (splitSize <= 0 || new FileInfo(file).Length <= splitSize)
			{
				volumes.Add(file);
				return volumes;
			}
			byte[] buffer = new byte[64 * 1024];
			using (FileStream input = File.OpenRead(file))
				while (input.Position < input.Length)
				{
					string volume = string.Format("{0}.{1:D3}", file, volumes.Count + 1);
					using (FileStream output = File.Create(volume))
						for (long left = splitSize; left > 0; )
						{
							int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
							if (read == 0)
								break;
							output.Write(buffer, 0, read);
							left -= read;
						}
					volumes.Add(volume);
				}
			File.Delete(file);
			return volumes;
		}

		/// <summary>
		/// Unpacks the volumes (paths in the repository, in order) into dir: everything, or the
		/// entries that include's patterns match. The extracted paths, relative to dir, are added
		/// to extracted when it is given.
		/// </summary>
		public void Unpack(string[] volumes, string dir, string[] include, List<string> extracted)
		{
			string joined = Path.GetTempFileName();
			try
			{
				using (FileStream output = File.Create(joined))
					foreach (string volume in volumes)
						using (FileStream input = File.OpenRead(existing(volume)))
							input.CopyTo(output);
				using (ZipArchive archive = ZipFile.OpenRead(joined))
					foreach (ZipArchiveEntry entry in archive.Entries)
					{
						if (entry.Name.Length == 0 || (include != null && include.Length != 0 && !matches(entry.FullName, include)))
							continue;
						string path = Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
						Directory.CreateDirectory(Path.GetDirectoryName(path));
						entry.ExtractToFile(path, true);
						extracted?.Add(entry.FullName);
					}
			}
			finally
			{
				File.Delete(joined);
			}
		}

		#endregion

		#region Dumps

		/// <summary>
		/// Records a dump file that others may list: its size, object, owner and where it can be
		/// had, in .discovered/&lt;name&gt; beside it.
		/// </summary>
		public void CreateDiscovered(string dstPath, string dstName, long size, string objectId, string objectGuid,
			string ownerGuid, string ownerType, bool isMain, List<string> transports)
		{
			using (XmlWriter xml = XmlWriter.Create(target(Path.Combine(relative(dstPath), ".discovered", dstName))))
			{
				xml.WriteStartElement("discovered");
				xml.WriteAttributeString("name", dstName);
				xml.WriteAttributeString("size", size.ToString());
				xml.WriteAttributeString("object-id", objectId ?? string.Empty);
				xml.WriteAttributeString("object-guid", objectGuid ?? string.Empty);
				xml.WriteAttributeString("owner-guid", ownerGuid ?? string.Empty);
				xml.WriteAttributeString("owner-type", ownerType ?? string.Empty);
				xml.WriteAttributeString("main", isMain ? "true" : "false");
				foreach (string transport in transports)
					xml.WriteElementString("transport", transport);
				xml.WriteEndElement();
			}
		}

		/// <summary>
		/// Moves a content index of a dump beside its info file, in .index/&lt;info file&gt;/.
		/// </summary>
		public void AddContentIndexFileToRepository(string indexName, string indexFile, string infoDir, string infoFile)
		{
			Put(indexFile, Path.Combine(relative(infoDir), ".index", Path.GetFileNameWithoutExtension(infoFile), indexName));
			File.Delete(indexFile);
		}

		/// <summary>
		/// Deletes a dump: the files under the repository whose names carry the label of its main
		/// file (e.g. _2401311200 in backup_info_2401311200.xml).
		/// </summary>
		public void DeleteDump(string mainFileName)
		{
			Match label = Regex.Match(mainFileName, @"_(\d{10}(?:_\d{10})?)\.[^.]+$");
			if (!label.Success)
				throw new ArgumentException(string.Format("'{0}' is not a dump's file name", mainFileName), "mainFileName");
			foreach (string file in Directory.GetFiles(m_root, "*_" + label.Groups[1].Value + ".*", SearchOption.AllDirectories))
				File.Delete(file);
		}

		/// <summary>
		/// Deletes an exported dump: the file and its volumes.
		/// </summary>
		public void DeleteDumpFiles(string dstFilePath)
		{
			string file = Path.Combine(m_root, relative(Path.GetFileName(dstFilePath)));
			foreach (string path in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*"))
				File.Delete(path);
		}

		#endregion

		#region Log

		// The repository's log (the native host's logger there) is the standard error output, when
		// the repository is verbose.
		public void LogError(string message) { log("ERROR", message); }
		public void LogWarning(string message) { log("WARNING", message); }
		public void LogInfo(string message) { log("INFO", message); }
		public void LogDebug(string message) { log("DEBUG", message); }
		public void LogTrace(string message) { log("TRACE", message); }

		private void log(string level, string message)
		{
			if (m_verbose)
				Console.Error.WriteLine("{0}: {1}", level, message);
		}

		#endregion
	}
}
