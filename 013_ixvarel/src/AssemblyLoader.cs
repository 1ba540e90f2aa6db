using System;
using System.Reflection;

namespace ixvarel
{
    /// <summary>
    /// A reference that the default probing cannot bind (another version, or an assembly loaded
    /// from another folder) binds to the loaded assembly of the same name.
    /// </summary>
    public class AssemblyLoader
    {
        private static bool m_initialized;

        public static void Init()
        {
            lock (typeof(AssemblyLoader))
            {
                if (!m_initialized)
                    AppDomain.CurrentDomain.AssemblyResolve += resolve;
                m_initialized = true;
            }
        }

        private static Assembly resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.GetName().Name == name)
                    return assembly;
            return null;
        }
    }
}
