/*
 * Maps a web limits attribute to a uint property.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class WebLimitsSection : ConfigurationSection
{
    public uint DynamicRegistrationThreshold
    {
        get
        {
            // Unboxed as long, then narrowed: under unchecked arithmetic a stored 4294967297
            // becomes 1.
            return (uint)((long)this.GetAttributeValue("dynamicRegistrationThreshold"));
        }
        set
        {
            this.SetAttributeValue("dynamicRegistrationThreshold", value);
        }
    }

    public WebLimitsSection()
    {
    }
}
