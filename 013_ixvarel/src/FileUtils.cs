using System;
using System.IO;

namespace ixvarel
{
    public class FileUtils
    {
        public static string generateTempFileName(string dir, string prefix)
        {
            return uniquePath(dir, prefix, ".tmp");
        }

        public static string generateTempDirName(string dir, string prefix)
        {
            return uniquePath(dir, prefix, "");
        }

        /// <summary>
        /// A path in dir that does not exist yet, e.g. dir/prefix-3f2a9c1e.tmp; nothing is created.
        /// </summary>
        private static string uniquePath(string dir, string prefix, string extension)
        {
            string path;
            do
                path = Path.Combine(dir, prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
            while (File.Exists(path) || Directory.Exists(path));
            return path;
        }

        /// <summary>
        /// Creates an empty file in the dump temp folder and returns its path.
        /// </summary>
        public static string CreateTempFile(string prefix)
        {
            string path = generateTempFileName(Config.DumpTempDir, prefix);
            File.Create(path).Close();
            return path;
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static bool IsFileExists(string path)
        {
            return File.Exists(path);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Deletes the file if it is there; a failure is ignored.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        public static void MoveFile(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination))
                File.Delete(destination);
            File.Move(source, destination);
        }
    }
}
