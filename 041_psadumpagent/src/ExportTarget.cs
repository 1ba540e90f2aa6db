/*
 * Plain settings holder for where and how a finished dump is exported: the target kind,
 * credentials, URL, split size and FTP modes.
 */
namespace psadumpagent
{
    public class ExportTarget
    {
        public enum TargetType : byte
        {
            Local,
            Ftp,
            FtpLegacy
        };

        public TargetType Target { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public long SplitSize { get; set; }
        public bool PassiveMode { get; set; }
        public bool Ftps { get; set; }
    }
}
