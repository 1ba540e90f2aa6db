/*
 * Reads and writes two boolean attributes of a URL compression section: whether dynamic
 * compression runs and whether it runs before caching.
 */
using Microsoft.Web.Administration;
using System.Runtime.InteropServices;

[System.Reflection.DefaultMember("Item")]
internal sealed class UrlCompressionSection : ConfigurationSection
{
    public bool DoDynamicCompression
    {
        get
        {
            // Unboxing throws if the attribute is not stored as a bool.
            return (bool)this.GetAttributeValue("doDynamicCompression");
        }
        // Marshalled as a one-byte value when called from unmanaged code.
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.SetAttributeValue("doDynamicCompression", value);
        }
    }

    public bool DynamicCompressionBeforeCache
    {
        get
        {
            return (bool)this.GetAttributeValue("dynamicCompressionBeforeCache");
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.SetAttributeValue("dynamicCompressionBeforeCache", value);
        }
    }

    public UrlCompressionSection()
    {
    }
}
