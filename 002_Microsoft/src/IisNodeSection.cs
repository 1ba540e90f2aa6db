/*
 * Reads and writes three string attributes of its configuration section: node_env, the node
 * process command line and the log directory.
 */
using Microsoft.Web.Administration;

[System.Reflection.DefaultMember("Item")]
internal sealed class IisNodeSection : ConfigurationSection
{
    public string NodeEnv
    {
        get
        {
            // A null attribute value casts to a null string rather than throwing; a non-string
            // value would throw.
            return (string)this.GetAttributeValue("node_env");
        }
        set
        {
            this.SetAttributeValue("node_env", value);
        }
    }

    public string NodeProcessCommandLine
    {
        get
        {
            return (string)this.GetAttributeValue("nodeProcessCommandLine");
        }
        set
        {
            this.SetAttributeValue("nodeProcessCommandLine", value);
        }
    }

    public string LogDirectory
    {
        get
        {
            return (string)this.GetAttributeValue("logDirectory");
        }
        set
        {
            this.SetAttributeValue("logDirectory", value);
        }
    }

    public IisNodeSection()
    {
    }
}
