/*
 * Exposes the default collection of a protected URLs section as a typed collection, fetched on
 * first read and cached.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class ProtectedUrlsSection : ConfigurationSection
{
    /// <summary>
    /// Null until Urls is first read.
    /// </summary>
    private ProtectedUrlCollection m_urls;

    public ProtectedUrlCollection Urls
    {
        get
        {
            if (null == m_urls)
            {
                this.m_urls = (ProtectedUrlCollection)this.GetCollection(typeof(ProtectedUrlCollection));
            }
            return this.m_urls;
        }
    }

    public ProtectedUrlsSection()
    {
    }
}
