 	
namespace ForeignMigratorCore
{
    /// <summary>
    /// Summary description for CommonParser.
    /// </summary>
    public class CommonParser: Parser
    {
        public CommonParser(string Text) : base(Text)
        {
        }
        public CommonParser(System.IO.BinaryReader reader) : base(reader)
        {
        }
        public CommonParser(string Data, bool LoadFromFile) : base(Data,LoadFromFile)
        {
        }
        public CommonParser(string Data, bool LoadFromFile, System.Text.Encoding Encoder) : base(Data,LoadFromFile,Encoder)
        {
        }
		protected override bool isOpenQuota(string data, int position)
		{
			if (data[position] == '\"' || data[position] == '\'')
				return true;
			else
				return false;
		}
		protected override bool isOpenMultilineComment(string data,int position)
		{
			// The length check keeps a lone '/' at the very end of the text from reading past it.
			if (data.Length > position+1 && data[position] == '/' && data[position+1] == '*')
				return true;
			else
				return false;
		}
		protected override bool isOpenLineComment(string data,int position)
		{
			if (data[position] == '#') return true;
			// Only a doubled slash counts, so a single '/' such as a division sign does not start
			// a comment.
			if (data.Length > position+1 & data[position] == '/' && data[position+1] == data[position]) return true;
			return false;
		}
		protected override bool isWordDelimiter(string data, int position)
		{
			if (base.isWordDelimiter(data, position))
				return true;
			else
				return false;
		}
		protected override bool isCloseQuota(string data,int startposition, int position)
		{
			// A quote preceded by an odd number of backslashes does not close the string, so escaped
			// quotes stay inside it.
			int slashes = 0;
			while (position - slashes - 1 > startposition && data[position - slashes - 1] == '\\') slashes++;
			// Comparing with data[startposition] means a ' inside a "..." string, or the reverse,
			// does not end it. Trace for "a\"b" with the opening quote at 0: at position 3 one
			// backslash is counted, which is odd, so the result is false; at position 5 no
			// backslash is counted, so the result is true.
			if (data[position] == data[startposition] && slashes % 2 == 0)
				return true;
			else
				return false;
		}
		protected override bool isCloseMultilineComment(string data, int startposition, int position)
		{
			// position is expected on the '/', and the '*' just before it is what marks the end.
			if (position > 1 && data[position-1] == '*' && data[position] == '/')
				return true;
			else
				return false;
		}
	}
}
