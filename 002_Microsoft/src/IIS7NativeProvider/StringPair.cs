namespace IIS7NativeProvider
{
    /// <summary>
    /// This class holds an immutable pair of strings
    /// </summary>
    internal sealed class StringPair
    {
        string m_first = null;
        string m_second = null;
        /// <summary>
        /// Both values are kept as given, null included, and neither can change after construction
        /// because there are no setters.
        /// </summary>
        public StringPair(string first, string second)
        {
            m_first = first;
            m_second = second;
        }
        public string First
        {
            get { return m_first; }
        }
        public string Second
        {
            get { return m_second; }
        }
    }
}
