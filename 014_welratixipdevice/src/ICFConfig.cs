using System;
using System.Xml;

namespace welratix.ip.device
{
    /// <summary>
    /// The firewall modes of a config file (winfw.conf.xml):
    /// &lt;config&gt;&lt;mode name="default"&gt; followed by
    /// &lt;portopening name="" port="" protocol="tcp|udp" action="allow|block" profiles="domain,private,public"
    /// mode="enable|disable" remote-addresses="" description=""/&gt; and
    /// &lt;icmpsetting type="AllowInboundEchoRequest" mode="enable|disable"/&gt; elements. Only name and
    /// port are required; the others default as for a new port opening of winfwmng.
    /// </summary>
    public class ICFConfig
    {
        public ICFConfig(string file)
        {
            config.Load(file);
        }

        /// <summary>
        /// The mode of that name, or null when the file has none.
        /// </summary>
        public ICFMode this[string modeName]
        {
            get
            {
                foreach (XmlElement node in config.DocumentElement.SelectNodes("mode"))
                {
                    if (node.GetAttribute("name") != modeName)
                        continue;

                    ICFMode mode = new ICFMode(modeName);
                    foreach (XmlElement rule in node.SelectNodes("portopening"))
                    {
                        string port = rule.GetAttribute("port");
                        mode.Add(new PortMapping(port, port, rule.GetAttribute("name"), rule.GetAttribute("description"),
                            "localhost", "", rule.GetAttribute("remote-addresses"),
                            (NatProtocol)Enum.Parse(typeof(NatProtocol), Attribute(rule, "protocol", "tcp"), true),
                            (ICFRuleAction)Enum.Parse(typeof(ICFRuleAction), Attribute(rule, "action", "allow"), true),
                            (int)Enum.Parse(typeof(ICFRuleProfile), Attribute(rule, "profiles", "all"), true),
                            Attribute(rule, "mode", "enable") == "enable"));
                    }
                    foreach (XmlElement rule in node.SelectNodes("icmpsetting"))
                    {
                        Type type = Type.GetType(typeof(IcmpSetting).Namespace + "." + rule.GetAttribute("type"), true, true);
                        mode.Add((IcmpSetting)Activator.CreateInstance(type, new object[] { Attribute(rule, "mode", "enable") == "enable" }));
                    }
                    return mode;
                }
                return null;
            }
        }

        private static string Attribute(XmlElement element, string name, string defaultValue)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name).ToLower() : defaultValue;
        }

        private readonly XmlDocument config = new XmlDocument();
    }
}
