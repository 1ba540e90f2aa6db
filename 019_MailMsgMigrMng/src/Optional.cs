namespace MailMsgMigrMng
{
    /// <summary>
    /// A value that may be missing: HasValue stays false until Value is set.
    /// </summary>
    public class Optional<T>
    {
        private T m_value;

        public bool HasValue { get; private set; }

        public T Value
        {
            get { return m_value; }
            set { m_value = value; HasValue = true; }
        }
    }
}
