namespace ForeignMigratorCore
{
    /// <summary>
    /// psacommon's parser of "--name=value" arguments.
    /// </summary>
    public class CmdArgsParser : psacommon.CmdArgsParser
    {
        public CmdArgsParser(string[] args) : base(args)
        {
        }
    }
}
