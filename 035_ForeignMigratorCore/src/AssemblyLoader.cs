using System.Reflection;

namespace ForeignMigratorCore
{
    public class AssemblyLoader : ixvarel.AssemblyLoader
    {
        /// <summary>
        /// Loads a plug-in or a host's library by its path; its references resolve from its folder.
        /// </summary>
        public static Assembly LoadAssembly(string path)
        {
            return Assembly.LoadFrom(path);
        }
    }
}
