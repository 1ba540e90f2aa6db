/*
 * Reads and writes the low and high data channel port attributes of an FTP firewall support
 * section as ints.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class FtpFirewallSupportSection : ConfigurationSection
{
    public int LowDataChannelPort
    {
        get
        {
            return (int)this.GetAttributeValue("lowDataChannelPort");
        }
        // The value goes to SetAttributeValue as is, with no range check and no check that the low
        // port stays below the high one.
        set
        {
            this.SetAttributeValue("lowDataChannelPort", value);
        }
    }

    public int HighDataChannelPort
    {
        get
        {
            return (int)this.GetAttributeValue("highDataChannelPort");
        }
        set
        {
            this.SetAttributeValue("highDataChannelPort", value);
        }
    }

    public FtpFirewallSupportSection()
    {
    }
}
