using System.IO;
using System.Text;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Base of the text parsers: holds the text to parse; a subclass tells where quotes, comments
    /// and words begin and end.
    /// </summary>
    public abstract class Parser
    {
        protected string m_text;

        public Parser(string Text)
        {
            m_text = Text;
        }

        /// <summary>
        /// Reads the rest of the stream as UTF-8.
        /// </summary>
        public Parser(BinaryReader reader)
        {
            using (var text = new StreamReader(reader.BaseStream, Encoding.UTF8))
                m_text = text.ReadToEnd();
        }

        public Parser(string Data, bool LoadFromFile) : this(Data, LoadFromFile, Encoding.UTF8)
        {
        }

        /// <summary>
        /// Data is the text itself, or the path of a file holding it.
        /// </summary>
        public Parser(string Data, bool LoadFromFile, Encoding Encoder)
        {
            m_text = LoadFromFile ? File.ReadAllText(Data, Encoder) : Data;
        }

        protected abstract bool isOpenQuota(string data, int position);
        protected abstract bool isCloseQuota(string data, int startposition, int position);
        protected abstract bool isOpenLineComment(string data, int position);
        protected abstract bool isOpenMultilineComment(string data, int position);
        protected abstract bool isCloseMultilineComment(string data, int startposition, int position);

        protected virtual bool isWordDelimiter(string data, int position)
        {
            return char.IsWhiteSpace(data[position]);
        }
    }
}
