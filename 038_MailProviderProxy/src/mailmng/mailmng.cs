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
    }

    /// <summary>
    /// A node of a backup archive that a mail provider fills with child nodes.
    /// </summary>
    public interface IArchiveNode
    {
        IArchiveNode createNode(string name);
    }

    /// <summary>
    /// A node of a backup archive that a mail provider restores from.
    /// </summary>
    public interface IRestoreNode
    {
    }
}
