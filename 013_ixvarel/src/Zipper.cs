/*
 * Wraps a ZipArchive opened either to read an existing file or to create a new one, truncating any
 * file at that path. Lookup and extraction enumerate Entries and need read mode; the Add methods
 * need create mode. Close disposes the archive, which closes the file and in create mode finishes
 * writing it; afterwards every method fails on the null field. Names match case-insensitively: by
 * file name alone in locateFile and readXml, by full path elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.IO.Compression;

namespace ixvarel
{
    public class Zipper
    {
        private ZipArchive m_archive;

        public Zipper(string arcPath, bool read)
        {
            if (read)
                m_archive = new ZipArchive(new FileStream(arcPath, FileMode.Open), ZipArchiveMode.Read);
            else
                m_archive = new ZipArchive( new FileStream(arcPath, FileMode.Create), ZipArchiveMode.Create);
        }

        public void Close()
        {
            m_archive.Dispose();
            m_archive = null;
        }

        public bool locateFile(string fileName)
        {
            foreach (ZipArchiveEntry entry in m_archive.Entries)
            {
                if (String.Compare(entry.Name, fileName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when no entry matches; otherwise the caller owns the opened entry stream
        /// and must dispose it.
        /// </summary>
        public Stream GetFileStream(string pathInArc)
        {
            Stream stream = null;

            foreach (ZipArchiveEntry entry in m_archive.Entries)
            {
                if (String.Compare(entry.FullName, pathInArc, true) == 0)
                {
                    stream = entry.Open();
                    break;
                }
            }
            return stream;
        }

        /// <summary>
        /// If no entry matches, an empty XmlDocument is returned. Otherwise the first match is
        /// loaded as UTF-8.
        /// </summary>
        public XmlDocument readXml(string fileName)
        {
            XmlDocument doc = new XmlDocument();

            foreach (ZipArchiveEntry entry in m_archive.Entries)
            {
                if (String.Compare(entry.Name, fileName, true) == 0)
                {
                    doc.Load(new StreamReader(entry.Open(), Encoding.UTF8));
                    break;
                }
            }
            return doc;
        }

        /// <summary>
        /// Overwrites destFile if it exists, and does nothing when the entry is absent.
        /// </summary>
        public void ExtractToFile(string pathInArc, string destFile)
        {
            foreach (ZipArchiveEntry entry in m_archive.Entries)
            {
                if (String.Compare(entry.FullName, pathInArc, true) == 0)
                {
                    entry.ExtractToFile(destFile, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Extracts every entry under pathInArc and returns the full paths written. On any failure,
        /// the files already written are deleted and the created folders are removed if empty, then
        /// the exception is rethrown.
        /// </summary>
        public string[] ExtractDir(string pathInArc, string destDir)
        {
            List<string> result = new List<string>();
            List<string> createdDirs = new List<string>();
            string fullRoot = Path.GetFullPath(destDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trimming and then appending one separator makes C:\out and C:\out\ give the same
            // prefix, and keeps C:\outer from counting as inside C:\out.
            string rootPrefix = fullRoot + Path.DirectorySeparatorChar;

            try
            {
                foreach (ZipArchiveEntry entry in m_archive.Entries)
                {
                    // For pathInArc data, the entry data\sub\a.txt is taken with relative path
                    // sub\a.txt, while data\ alone and dataX\a.txt are skipped.
                    if (entry.FullName.Length > pathInArc.Length + 1 &&
                        String.Compare(entry.FullName.Substring(0,pathInArc.Length+1), pathInArc + "\\", true) == 0)
                    {
                        string fullDest = Path.GetFullPath(Path.Combine(destDir, entry.FullName.Substring(pathInArc.Length + 1)));
                        // An entry like data\..\..\x.txt resolves outside the destination and
                        // aborts the whole extraction.
                        if (!fullDest.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                "ZIP entry '" + entry.FullName + "' would extract outside destination directory.");
                        }

                        string destFolder = Path.GetDirectoryName(fullDest);
                        if (!Directory.Exists(destFolder))
                        {
                            Directory.CreateDirectory(destFolder);
                            createdDirs.Add(destFolder);
                        }

                        entry.ExtractToFile(fullDest, true);
                        result.Add(fullDest);
                    }
                }
            }
            catch
            {
                foreach (string f in result)
                {
                    FileUtils.TryDeleteFile(f);
                }
                result.Clear();
                foreach (string d in createdDirs)
                {
                    try
                    {
                        // Directory.Delete without recursion removes only empty folders; any
                        // failure is ignored.
                        Directory.Delete(d);
                    }
                    catch
                    {
                    }
                }
                createdDirs.Clear();
                throw;
            }
            return result.ToArray();
        }

        public void AddStringToZip(string pathInArc, string str)
		{
            ZipArchiveEntry zae = m_archive.CreateEntry(pathInArc, CompressionLevel.Optimal);
            // The StreamWriter writes UTF-8 without a byte order mark. Disposing it closes the
            // entry stream before another entry is created.
            using (var zipEntryStreamWriter = new StreamWriter(zae.Open()))
            {
                zipEntryStreamWriter.Write(str);
            }
		}

		public void AddFileToZip(string pathInArc, string fileName)
		{
            m_archive.CreateEntryFromFile(fileName, pathInArc, CompressionLevel.Optimal);
        }

        /// <summary>
        /// Compares whole strings case-insensitively, so ignored must list paths in the form
        /// Directory.GetFiles and GetDirectories return, for example C:\src\obj when dirName is
        /// C:\src.
        /// </summary>
        private bool isIgnored(string fileName, string[] ignored)
        {
            if (ignored != null && ignored.Length > 0)
            {
                foreach (string ign in ignored)
                {
                    if (String.Compare(fileName, ign, true) == 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recurses depth-first, joining archive paths with Path.Combine, which gives the
        /// backslash-separated names ExtractDir matches on Windows. Empty folders add no entries.
        /// </summary>
        public void AddDirContentToZip(string pathInArc, string dirName, string[] ignored)
        {
            foreach (string fileName in Directory.GetFiles(dirName))
            {
                if (!isIgnored(fileName, ignored))
                    AddFileToZip(Path.Combine(pathInArc, Path.GetFileName(fileName)), fileName);				
            }
            foreach (string subDirName in Directory.GetDirectories(dirName))
            {
                if (!isIgnored(subDirName, ignored))
                    AddDirContentToZip(Path.Combine(pathInArc, Path.GetFileName(subDirName)), subDirName, ignored);
            }
        }

    }
}
