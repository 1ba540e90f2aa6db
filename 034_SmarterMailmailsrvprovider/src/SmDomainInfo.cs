namespace SmarterMailmailsrvprovider
{
    /// <summary>
    /// A domain of the SmarterMail server and its folder, as its domain list gives them.
    /// </summary>
    internal class SmDomainInfo
    {
        public SmDomainInfo(string domain, string directory)
        {
            Domain = domain;
            Directory = directory;
        }

        public string Domain { get; private set; }
        public string Directory { get; private set; }
    }
}
