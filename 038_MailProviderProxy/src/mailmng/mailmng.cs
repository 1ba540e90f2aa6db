namespace PSA.mailmng
{
    /// <summary>
    /// What a mail server may support beside mail itself.
    /// </summary>
    public enum MailProviderFeature
    {
        SpamFilters,
        LISTEN_PORTS,
        IPV6,
    }

    /// <summary>
    /// The kinds of a mail server's services.
    /// </summary>
    public enum ServiceType
    {
        STRP_Mail,
    }

    public interface IMailProvider
    {
        string[] serviceNames();
    }

    /// <summary>
    /// A node of a backup archive that a mail provider fills: attributes, child nodes, and files and
    /// folders stored under a name of the archive.
    /// </summary>
    public interface IArchiveNode
    {
        IArchiveNode createNode(string name);
        void setAttribute(string name, string value);
        void appendChild(IArchiveNode node);
        void appendFile(string arcName, string fileName);
        void appendDir(string arcName, string dirName);
    }

    /// <summary>
    /// A node of a backup archive that a mail provider restores from.
    /// </summary>
    public interface IRestoreNode
    {
        void extractDir(string arcName, string toDir);
        void extractFile(string arcName, string toFile);
    }
}
