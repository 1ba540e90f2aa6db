using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace psarepository
{
	/// <summary>
	/// Exports a dump while it is made: each file added is copied from the source repository into
	/// one zip in the destination repository, under its path below srcPath. The zip is cut into
	/// volumes of the split size when its volumes are asked for.
	/// </summary>
	public class DumpExporter
	{
		private readonly Repository m_from;
		private readonly Repository m_to;
		private readonly string m_srcPath;
		private readonly string m_dstFile;
		private readonly long m_splitSize;
		private List<string> m_volumes;

		public DumpExporter(Repository from, Repository to, string srcPath, string dstFile, long splitSize, bool deleteSource)
		{
			m_from = from;
			m_to = to;
			m_srcPath = (srcPath ?? string.Empty).Replace('\\', '/').Trim('/');
			m_dstFile = dstFile;
			m_splitSize = splitSize;
		}

		/// <summary>
		/// Adds a file of the dump, given by its path in the source repository's parent dump
		/// folder (srcPath, then the path inside the export).
		/// </summary>
		public void AddFile(string file)
		{
			if (m_volumes != null)
				throw new InvalidOperationException("The export is already split into volumes");
			string name = file.Replace('\\', '/').TrimStart('/');
			if (m_srcPath.Length != 0 && name.StartsWith(m_srcPath + "/"))
				name = name.Substring(m_srcPath.Length + 1);
			string path = GetDstFilePath();
			using (ZipArchive archive = ZipFile.Open(path, File.Exists(path) ? ZipArchiveMode.Update : ZipArchiveMode.Create))
				archive.CreateEntryFromFile(m_from.GetFilePath(name), name, CompressionLevel.NoCompression);
		}

		public void CancelExport()
		{
			m_volumes = new List<string>();
		}

		/// <summary>
		/// The names of the export's files: the zip, or its volumes once the zip is larger than
		/// the split size.
		/// </summary>
		public List<string> GetCreatedVolumesNames()
		{
			if (m_volumes == null)
				m_volumes = File.Exists(GetDstFilePath()) ? Repository.split(GetDstFilePath(), m_splitSize) : new List<string>();
			return m_volumes.ConvertAll(Path.GetFileName);
		}

		public string GetDstFilePath()
		{
			return Path.Combine(m_to.RootPath, m_dstFile);
		}

		public string GetTransportName()
		{
			return m_to.GetTransportName();
		}
	}
}
