/*
 * Wraps a caching configuration section: two boolean attributes read and written by name through
 * the base class, plus a profiles collection fetched once and then reused on later reads.
 */
using Microsoft.Web.Administration;
using System;
using System.Runtime.InteropServices;

[System.Reflection.DefaultMember("Item")]
internal sealed class CachingSection : ConfigurationSection
{
    private CachingProfilesCollection m_profiles;

    public bool Enabled
    {
        get
        {
            // The unboxing cast throws if the stored value is not a boxed bool.
            return (bool)this.GetAttributeValue("enabled");
        }
        // The setter parameter is marshalled as a one-byte value for unmanaged callers.
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.SetAttributeValue("enabled", value);
        }
    }

    public bool EnableKernelCache
    {
        get
        {
            return (bool)this.GetAttributeValue("enableKernelCache");
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.SetAttributeValue("enableKernelCache", value);
        }
    }

    public CachingProfilesCollection Profiles
    {
        get
        {
            if (null == m_profiles)
            {
                this.m_profiles = (CachingProfilesCollection)this.GetCollection("profiles", typeof(CachingProfilesCollection));
            }
            return this.m_profiles;
        }
    }

    public CachingSection()
    {
    }
}
