/*
 * Gives typed access to the credentialsCache child of an FTP caching section, fetched by
 * GetChildElement on first read.
 */
using Microsoft.Web.Administration;
using System;

[System.Reflection.DefaultMember("Item")]
internal sealed class FtpCachingSection : ConfigurationSection
{
    private FtpCredentialsCacheElement m_credentialsCache;

    public FtpCredentialsCacheElement CredentialsCache
    {
        get
        {
            // Cached after the first lookup, so later reads return the same object.
            if (null == m_credentialsCache)
            {
                this.m_credentialsCache = (FtpCredentialsCacheElement)this.GetChildElement("credentialsCache", typeof(FtpCredentialsCacheElement));
            }
            return this.m_credentialsCache;
        }
    }

    public FtpCachingSection()
    {
    }
}
