/*
 * Reads and writes the enabled flag and configFile path of its section, and passes the
 * lockAttributes metadata through GetMetadata and SetMetadata.
 */
using Microsoft.Web.Administration;
using System.Runtime.InteropServices;

[System.Reflection.DefaultMember("Item")]
internal sealed class ModSecuritySection : ConfigurationSection
{
    public bool Enabled
    {
        get
        {
            return (bool)this.GetAttributeValue("enabled");
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.SetAttributeValue("enabled", value);
        }
    }

    public string ConfigFile
    {
        get
        {
            return (string)this.GetAttributeValue("configFile");
        }
        set
        {
            this.SetAttributeValue("configFile", value);
        }
    }

    public string LockAttributes
    {
        get
        {
            string lockAttributes = (string)GetMetadata("lockAttributes");
            // A null or empty metadata value comes back as an empty string, so this getter never
            // returns null.
            return string.IsNullOrEmpty(lockAttributes) ? "" : lockAttributes;
        }
        set
        {
            // The setter stores the value unchanged, null included.
            SetMetadata("lockAttributes", value);
        }
    }

    public ModSecuritySection()
    {
    }
}
