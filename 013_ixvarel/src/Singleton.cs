using System;

namespace ixvarel
{
    /// <summary>
    /// One instance of T per process, made on first use through T's constructor even when that is
    /// private.
    /// </summary>
    public static class Singleton<T> where T : class
    {
        private static readonly Lazy<T> m_instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get { return m_instance.Value; }
        }
    }
}
