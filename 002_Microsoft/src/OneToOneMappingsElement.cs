/*
 * Wraps one configuration element as typed properties, each reading or writing a named attribute
 * through the base element's GetAttributeValue and SetAttributeValue.
 */
using System.Reflection;
using Microsoft.Web.Administration;
using System.Management;

[DefaultMember("Item")]
internal sealed class OneToOneMappingsElement : ConfigurationElement {
    public string UserName {
        get {
            return (string)base.GetAttributeValue("userName");
        }
        set {
            base.SetAttributeValue("userName", value);
        }
    }
    public string Certificate {
        get {
            return (string)base.GetAttributeValue("certificate");
        }
        set {
            base.SetAttributeValue("certificate", value);
        }
    }
    /// <summary>
    /// Only a setter exists, so the password can be written through this class but not read back.
    /// </summary>
    public string Password {
        set {
            base.SetAttributeValue("password", value);
        }
    }
    public bool Enabled {
        get {
            // Unboxing to bool throws if the attribute value is null or not a bool.
            return (bool)base.GetAttributeValue("enabled");
        }
        set {
            base.SetAttributeValue("enabled", value);
        }
    }
}
