using System.IO;

namespace ForeignMigratorCore
{
    public class FileUtils : ixvarel.FileUtils
    {
        /// <summary>
        /// Deletes every file named fileName in root and its subfolders.
        /// </summary>
        public static void DeleteAllFileEntiresFromTree(string root, string fileName)
        {
            foreach (string file in Directory.GetFiles(root, fileName, SearchOption.AllDirectories))
                File.Delete(file);
        }
    }
}
