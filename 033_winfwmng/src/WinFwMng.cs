/*
 * Command-line tool that reads one XML command from its arguments, applies it to the Windows
 * firewall through InternetFirewall and ICFMode, and writes replies through Log.Result. Main
 * parses the joined arguments, and processCommand picks show, set or delete from the single child
 * of <command>. Each handler takes the first child of that verb element as the object type and
 * reads further options either as that child's following siblings or as named children of the verb
 * element. Reads and lookups walk a rule set with visitor classes: show visitors append XML rows
 * to a reply element, and lookup visitors capture the first matching rule. Edits fetch fw.Mode,
 * change that object and assign it back through the Mode setter; any failure becomes an exception
 * that Main turns into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;

using psacommon;
using welratix.ip.device;

namespace winfwmng
{
    public class WinFwMng
    {
        /// <summary>
        /// Name of the XML file holding named rule sets; FullConfigName resolves it against the
        /// executable folder or the folder above it.
        /// </summary>
        protected static readonly string configFileName = "winfw.conf.xml";

        /// <summary>
        /// Visitor that turns port mappings into &lt;portopening&gt; elements under the given
        /// container and ignores ICMP rules. When a name is given, only mappings whose Name equals
        /// it exactly are emitted.
        /// </summary>
        protected class PortopeningShowVisitor : ICFRuleVisitor
        {
            /// <summary>
            /// Container the rows are appended to; rows are created through its OwnerDocument, so
            /// it must already belong to a document.
            /// </summary>
            protected XmlNode m_portopenings = null;
            /// <summary>
            /// Filter name; null or empty means every mapping is emitted.
            /// </summary>
            protected string m_name;

            public PortopeningShowVisitor(XmlNode portopenings, string name)
            {
                m_portopenings = portopenings;
                m_name = name;
            }

            /// <summary>
            /// Leaves m_name null, so this form emits all port mappings.
            /// </summary>
            public PortopeningShowVisitor(XmlNode portopenings)
            {
                m_portopenings = portopenings;
            }

            public void visit(PortMapping mapping)
            {
                // Null or empty disables filtering; otherwise the comparison below is ordinal and
                // case-sensitive.
                if (!String.IsNullOrEmpty(m_name))
                {
                    if (mapping.Name != m_name)
                        return;
                }

                XmlElement _mapping = m_portopenings.OwnerDocument.CreateElement("portopening");
                // The rule name doubles as its id: set, delete and show all look rules up by this
                // name, so the two attributes always carry the same value.
                _mapping.SetAttribute("id", mapping.Name);
                _mapping.SetAttribute("name", mapping.Name);
                _mapping.SetAttribute("description", mapping.Description);
                _mapping.SetAttribute("mode", mapping.Enable ? "enable" : "disable");
                // The action is lowercased to a form getActionOption parses back; the protocol on
                // the next line keeps its enum case, which getProtocolOption also accepts because
                // it lowercases its input.
                _mapping.SetAttribute("action", mapping.Action.ToString().ToLower());
                _mapping.SetAttribute("protocol", mapping.Protocol.ToString());
                _mapping.SetAttribute("port", mapping.InternalPort);
                _mapping.SetAttribute("remote-addresses", transformIpAddresses(mapping.RemoteIPAddress));
                List<string> profProfName = new List<string>();
                // Tests each profile flag against the bitmask in a fixed domain, private, public
                // order. E.g. a mask with the DOMAIN and PUBLIC bits set gives "domain,public";
                // the Int32.MaxValue default used for new rules has every bit set and lists all
                // three; a mask with none of them gives an empty string.
                foreach (ICFRuleProfile profile in new ICFRuleProfile[] { ICFRuleProfile.DOMAIN, ICFRuleProfile.PRIVATE,
                    ICFRuleProfile.PUBLIC })
                {
                    if (((int)profile & mapping.Profiles) != 0)
                    {
                        profProfName.Add(profile.ToString().ToLower());
                    }
                }
                _mapping.SetAttribute("profiles", String.Join(",", profProfName));
                _mapping.SetAttribute("readonly", mapping.ReadOnly ? "true" : "false");

                // Rows are appended in the order the mode's Accept visits the mappings.
                m_portopenings.AppendChild(_mapping);
            }

            public void visit(AllowInboundEchoRequest rule)
            {
            }

            public void visit(AllowInboundMaskRequest rule)
            {
            }

            public void visit(AllowInboundRouterRequest rule)
            {
            }

            public void visit(AllowInboundTimestampRequest rule)
            {
            }

            public void visit(AllowOutboundDestinationUnreachable rule)
            {
            }

            public void visit(AllowOutboundParameterProblem rule)
            {
            }

            public void visit(AllowOutboundSourceQuench rule)
            {
            }

            public void visit(AllowOutboundTimeExceeded rule)
            {
            }

            public void visit(AllowRedirect rule)
            {
            }

            /// <summary>
            /// Returns the container passed to the constructor, now holding the appended rows.
            /// </summary>
            public XmlNode Result
            {
                get { return m_portopenings; }
            }

            /// <summary>
            /// Converts IP addresses from the firewall format to the reply format
            /// <item>11.22.33.44/255.255.255.255 -> 11.22.33.44</item>
            /// <item>11.22.33.0/255.255.255.0 -> 11.22.33.0/24</item>
            /// <item>ABCD::11.22.33.44/128 -> ABCD::11.22.33.44</item>
            /// Entries are separated by ','; ranges 'x-y' with equal ends become a single address; '*' is skipped.
            /// </summary>
            /// <param name="ipAddresses">List of IP addresses/subnets in firewall format</param>
            /// <returns>List of IP addresses/subnets in reply format</returns>
            private string transformIpAddresses(string ipAddresses)
            {
                List<string> list = new List<string>();

                // Empty entries are dropped, so an empty input yields an empty result string.
                string[] items = ipAddresses.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in items)
                {
                    // A lone wildcard is dropped entirely, so "*" by itself becomes "".
                    if (item == "*")
                        continue;

                    // Items that split into zero parts or more than two parts match no case below
                    // and are silently dropped.
                    string[] range = item.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                    switch (range.Length)
                    {
                        case 1:
                            {
                                Match match = Regex.Match(range[0], @"^([^/]+)/(\d+)\.(\d+)\.(\d+)\.(\d+)$");
                                if (match.Success)
                                {
                                    string ip = match.Groups[1].Value;
                                    int bits = 0;
                                    for (int i = 2; i <= 5; ++i)
                                    {
                                        bits += getBitsCount(byte.Parse(match.Groups[i].Value));
                                    }
                                    // A 32-bit mask means a single host, so the mask is omitted.
                                    if (32 == bits)
                                        list.Add(ip);
                                    else
                                        list.Add(String.Format("{0}/{1}", ip, bits));

                                    continue;
                                }

                                // A /128 suffix marks a single host and is stripped; any other
                                // suffix falls through unchanged.
                                match = Regex.Match(range[0], @"^([^/]+)/128$");
                                if (match.Success)
                                {
                                    string ip = match.Groups[1].Value;
                                    list.Add(ip);

                                    continue;
                                }

                                // Anything else, such as a bare address, is kept verbatim.
                                list.Add(range[0]);
                            }
                            break;

                        case 2:
                            {
                                if (range[0] == range[1])
                                    list.Add(range[0]);
                                else
                                    list.Add(string.Join("-", range));
                            }
                            break;
                    }
                }

                return string.Join(",", list);
            }

            /// <summary>
            /// Population count of one byte: each of the 8 positions is shifted down and its lowest
            /// bit added, e.g. 240 gives 4, 255 gives 8 and 0 gives 0.
            /// </summary>
            private int getBitsCount(byte octet)
            {
                int ret = 0;
                for (int i = 0; i < 8; ++i)
                {
                    ret += ((octet >> i) & 1);
                }

                return ret;
            }
        }

        /// <summary>
        /// Visitor that captures the first port mapping whose Name equals the given string
        /// (ordinal, case-sensitive); findPortMapping wraps it. ICMP rules are ignored.
        /// </summary>
        protected class PortopeningLookupVisitor : ICFRuleVisitor
        {
            protected String m_name;
            protected PortMapping m_mapping;

            public PortopeningLookupVisitor(String name)
            {
                m_name = name;
            }

            public void visit(PortMapping mapping)
            {
                // First match wins, so when several mappings share a name, set and delete only
                // ever reach the first one.
                if (null != m_mapping)
                    return;

                // With a null name, only a mapping whose Name is also null would match.
                if (m_name == mapping.Name)
                    m_mapping = mapping;
            }

            public void visit(AllowInboundEchoRequest rule)
            {
            }

            public void visit(AllowInboundMaskRequest rule)
            {
            }

            public void visit(AllowInboundRouterRequest rule)
            {
            }

            public void visit(AllowInboundTimestampRequest rule)
            {
            }

            public void visit(AllowOutboundDestinationUnreachable rule)
            {
            }

            public void visit(AllowOutboundParameterProblem rule)
            {
            }

            public void visit(AllowOutboundSourceQuench rule)
            {
            }

            public void visit(AllowOutboundTimeExceeded rule)
            {
            }

            public void visit(AllowRedirect rule)
            {
            }

            /// <summary>
            /// Null when nothing matched; callers treat null as "no such rule".
            /// </summary>
            public PortMapping Result
            {
                get { return m_mapping; }
            }
        }

        /// <summary>
        /// Visitor that emits one &lt;icmpsetting&gt; row per ICMP rule, typed by the rule's
        /// runtime class name such as AllowInboundEchoRequest; port mappings are skipped.
        /// </summary>
        protected class IcmpSettingShowVisitor : ICFRuleVisitor
        {
            protected XmlNode icmpsettings;

            public IcmpSettingShowVisitor(XmlNode icmpsettings)
            {
                this.icmpsettings = icmpsettings;
            }

            /// <summary>
            /// Shared row writer for every ICMP overload. The type string is the same class name
            /// IcmpSettingLookupVisitor compares against, so a type shown here can be passed back
            /// to set icmpsetting.
            /// </summary>
            protected void visit(string name, bool enabled)
            {
                XmlElement icmpType = icmpsettings.OwnerDocument.CreateElement("icmpsetting");
                icmpType.SetAttribute("type", name);
                icmpType.SetAttribute("mode", enabled ? "enable" : "disable");
                icmpsettings.AppendChild(icmpType);
            }

            public void visit(PortMapping mapping)
            {
            }

            public void visit(AllowInboundEchoRequest rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowInboundMaskRequest rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowInboundRouterRequest rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowInboundTimestampRequest rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowOutboundDestinationUnreachable rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowOutboundParameterProblem rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowOutboundSourceQuench rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowOutboundTimeExceeded rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public void visit(AllowRedirect rule)
            {
                visit(rule.GetType().Name, rule.Enable);
            }

            public XmlNode Result
            {
                get { return icmpsettings; }
            }
        }

        /// <summary>
        /// Visitor that captures the first ICMP rule whose class name matches the given name,
        /// ignoring case.
        /// </summary>
        protected class IcmpSettingLookupVisitor : ICFRuleVisitor
        {
            protected string name;
            protected IcmpSetting icmpSetting;

            public IcmpSettingLookupVisitor(string name)
            {
                // Lowercased once here and compared with the lowercased class name in doVisit, so
                // "allowredirect" and "AllowRedirect" both match. A null name throws at this
                // point.
                this.name = name.ToLower();
            }

            protected void doVisit(IcmpSetting rule)
            {
                // Keeps the first match and ignores later rules.
                if (null != icmpSetting)
                    return;

                if (rule.GetType().Name.ToLower() == name)
                    icmpSetting = rule;
            }

            public void visit(PortMapping mapping)
            {
            }

            public void visit(AllowInboundEchoRequest rule)
            {
                doVisit(rule);
            }

            public void visit(AllowInboundMaskRequest rule)
            {
                doVisit(rule);
            }

            public void visit(AllowInboundRouterRequest rule)
            {
                doVisit(rule);
            }

            public void visit(AllowInboundTimestampRequest rule)
            {
                doVisit(rule);
            }

            public void visit(AllowOutboundDestinationUnreachable rule)
            {
                doVisit(rule);
            }

            public void visit(AllowOutboundParameterProblem rule)
            {
                doVisit(rule);
            }

            public void visit(AllowOutboundSourceQuench rule)
            {
                doVisit(rule);
            }

            public void visit(AllowOutboundTimeExceeded rule)
            {
                doVisit(rule);
            }

            public void visit(AllowRedirect rule)
            {
                doVisit(rule);
            }

            /// <summary>
            /// Null when no ICMP rule class has that name.
            /// </summary>
            public IcmpSetting Result
            {
                get { return icmpSetting; }
            }
        }

        /// <summary>
        /// Joins all arguments with single spaces into one XML text, so a command such as
        /// &lt;command&gt;&lt;show&gt;&lt;portopenings/&gt;&lt;/show&gt;&lt;/command&gt; can arrive
        /// whole or split into words. Returns 0 on success and 1 on any exception, including
        /// malformed XML.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string sInput = "";
            foreach (string s in args)
            {
                sInput += (s + " ");
            }
            // Turns on console output for the log.
            Log.OutToConsole = true;
            Log.Write(LogType.INC, "Start winfwmng " + sInput);
            int result = 0;
            try
            {
                XmlDocument doc = new XmlDocument();
                // Empty or malformed input throws here and ends with exit code 1.
                doc.LoadXml(sInput);
                processCommand(doc.DocumentElement);
            }
            catch (Exception exc)
            {
                result = 1;
                // Logging the error is itself guarded, so a failing logger cannot turn exit code 1
                // into an unhandled exception.
                try
                {
                    Log.Write(LogType.ERR, exc);
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Checks the envelope and dispatches on the verb. The verb element's first child names the
        /// object type, and handlers read further options from that child's siblings or from the
        /// verb element itself.
        /// </summary>
        protected static void processCommand(XmlNode root)
        {
            if ("command" != root.Name.ToLower())
            {
                throw new Exception(String.Format("Wrong node name ({0}) must be (command)", root.Name));
            }
            // Exactly one child node is allowed, so a second verb or extra content beside it is
            // rejected.
            if (1 != root.ChildNodes.Count)
            {
                 throw new Exception("Only one child element is allowed for the <command> element");
            }

            XmlNode child = root.FirstChild;

            switch (child.Name.ToLower())
            {
                case "show":
                    {
                        // An empty <show/> gives a null FirstChild, which processShow rejects.
                        processShow(child.FirstChild);
                    }
                    break;

                case "add":
                    {
                        // "add" is rejected; new port openings are created through "set".
                        throw new Exception("not implemented");
                    }

                case "set":
                    {
                        processSet(child.FirstChild);
                    }
                    break;

                case "delete":
                    {
                        processDelete(child.FirstChild);
                    }
                    break;

                default:
                    {
                        throw new Exception(String.Format("unknown command value ({0})", child.Value));
                    }
            }
        }

        /// <summary>
        /// Dispatches on the object-type element and hands each handler that element's next
        /// sibling; a null sibling means no options were given.
        /// </summary>
        static protected void processShow(XmlNode node)
        {
            if (null == node)
            {
                throw new Exception("No object type to show is specified");
            }

            // Element names are compared case-insensitively here, unlike the XPath and indexer
            // lookups of options, which match names exactly.
            switch (node.Name.ToLower())
            {
                case "allowedprogram":
                    {
                        throw new Exception("not implemented");
                    }

                case "config":
                    {
                        throw new Exception("not implemented");
                    }

                case "currentprofile":
                    {
                        throw new Exception("not implemented");
                    }

                case "icmpsettings":
                    {
                        showIcmpSettings(node.NextSibling);
                    }
                    break;

                case "multicastbroadcastresponse":
                    {
                        throw new Exception("not implemented");
                    }

                case "notifications":
                    {
                        throw new Exception("not implemented");
                    }

                case "opmode":
                    {
                        showOpMode(node.NextSibling);
                    }
                    break;

                case "portopenings":
                    {
                        showPortopenings(node.NextSibling);
                    }
                    break;

                case "service":
                    {
                        throw new Exception("not implemented");
                    }

                case "state":
                    {
                        throw new Exception("not implemented");
                    }

                case "interfaces":
                    {
                        showInterfaces(node.NextSibling);
                    }
                    break;

                default:
                    {
                        throw new Exception(String.Format("unknown object type to show is specified ({0})", node.Value));
                    }
            }
        }

        /// <summary>
        /// Appends one &lt;interface&gt; row for the adapter; an adapter without a configuration is
        /// logged and produces no row.
        /// </summary>
        static protected void showInterface(NetworkAdapter adapter, XmlElement parent)
        {
            NetworkAdapterConfiguration config = adapter.Configure();
            if (null == config)
            {
                Log.Write(psacommon.LogType.INC, String.Format("Unsupported network adapter {0}", adapter.DeviceID));

                return;
            }

            XmlElement iface = parent.OwnerDocument.CreateElement("interface");
            iface.SetAttribute("name", adapter.PublicName);
            iface.SetAttribute("guid", config.SettingID);
            iface.SetAttribute("type", adapter.AdapterType);
            // Only status code 2 counts as connected; every other value is reported as
            // disconnected.
            bool connected = (2 == adapter.NetConnectionStatus);
            if (connected)
                iface.SetAttribute("status", "connected");
            else
                iface.SetAttribute("status", "disconnected");
            // Firewall state is read for this adapter specifically, unlike the show handlers that
            // use the parameterless InternetFirewall.
            InternetFirewall fw = new InternetFirewall(adapter);
            if (fw.Enable)
                iface.SetAttribute("firewall", "enabled");
            else
                iface.SetAttribute("firewall", "disabled");

            parent.AppendChild(iface);
        }

        /// <summary>
        /// Lists all configured adapters when nothing follows &lt;interfaces&gt;; otherwise
        /// requires an &lt;interface guid="..."/&gt; child of &lt;show&gt; and lists only that
        /// adapter. The reply is built as reply/show/interfaces and written with Log.Result.
        /// </summary>
        static protected void showInterfaces(XmlNode node)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement reply = doc.CreateElement("reply");
            XmlElement show = doc.CreateElement("show");
            XmlElement interfaces = doc.CreateElement("interfaces");
            doc.AppendChild(reply);
            reply.AppendChild(show);
            show.AppendChild(interfaces);

            if (null == node)
            {
                foreach (NetworkAdapter adapter in new NetworkAdapters())
                {
                    // Adapters without configuration are logged and skipped here, before
                    // showInterface would make the same check.
                    if (null == adapter.Configure())
                    {
                        Log.Write(psacommon.LogType.INC, String.Format("Unsupported network adapter {0}", adapter.DeviceID));

                        continue;
                    }

                    showInterface(adapter, interfaces);
                }
            }
            else
            {
                // The relative XPath finds the first child of <show> named exactly "interface",
                // wherever it sits among the siblings.
                XmlElement iface = (XmlElement)node.ParentNode.SelectSingleNode("interface");

                if (null != iface)
                {
                    NetworkAdapter adapter = getAdapter(iface);

                    if (null == adapter)
                        throw new Exception(String.Format("There is no adapter with {0} guid.", getAdapterGuid(iface)));

                    showInterface(adapter, interfaces);
                }
                else
                {
                    // Options were given but none of them is an <interface> element.
                    throw new Exception("not implemented");
                }
            }

            Log.Result(doc.DocumentElement.OuterXml);
        }

        /// <summary>
        /// Does the actual listing into the given container; ruleId filters by rule name, and null
        /// lists every mapping.
        /// </summary>
        static protected void showPortopenings(InternetFirewall fw, XmlNode portopenings, string ruleId /* null means all */)
        {
            ICFMode mode = fw.Mode;
            PortopeningShowVisitor visitor = new PortopeningShowVisitor(portopenings, ruleId);
            // Accept drives the visitor over the mode's rules; the visitor appends rows directly
            // into portopenings.
            mode.Accept(visitor);
        }

        protected static void showPortopenings(XmlNode node)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement reply = doc.CreateElement("reply");
            XmlElement show = doc.CreateElement("show");
            XmlElement portopenings = doc.CreateElement("portopenings");
            doc.AppendChild(reply);
            reply.AppendChild(show);
            show.AppendChild(portopenings);

            // An <id value="..."/> child of <show> narrows the listing to one rule; with no
            // sibling option at all, every rule is listed. An <id> without a value attribute
            // throws.
            string ruleId = node != null ? getCommandOption(node.ParentNode, "id", "value") : null;

            InternetFirewall fw = new InternetFirewall();

            showPortopenings(fw, portopenings, ruleId);

            Log.Result(doc.DocumentElement.OuterXml);
        }

        /// <summary>
        /// Requires a &lt;profile type="current"/&gt; option, checked by validateProfile, and then
        /// lists every ICMP rule of the current rule set; with no option at all it throws.
        /// </summary>
        protected static void showIcmpSettings(XmlNode node)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement reply = doc.CreateElement("reply");
            XmlElement show = doc.CreateElement("show");
            XmlElement icmpsettings = doc.CreateElement("icmpsettings");
            doc.AppendChild(reply);
            reply.AppendChild(show);
            show.AppendChild(icmpsettings);

            if (null != node)
            {
                // <profile>
                XmlElement profile = (XmlElement)node.ParentNode.SelectSingleNode("profile");
                {
                    if (null == profile)
                        throw new Exception("\"profile\" element must be specified");

                    validateProfile(profile);

                    InternetFirewall fw = new InternetFirewall();

                    ICFMode mode = fw.Mode;
                    IcmpSettingShowVisitor visitor = new IcmpSettingShowVisitor(icmpsettings);
                    mode.Accept(visitor);
                }
            }
            else
            {
                throw new Exception("\"profile\" element must be specified.");
            }

            Log.Result(doc.DocumentElement.OuterXml);
        }

        /// <summary>
        /// Reports whether the firewall is enabled, as a profile row typed "current"; requires
        /// &lt;profile type="current"/&gt;, and with no option at all it throws "not implemented".
        /// </summary>
        protected static void showOpMode(XmlNode node)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement reply = doc.CreateElement("reply");
            XmlElement show = doc.CreateElement("show");
            XmlElement opmode = doc.CreateElement("opmode");
            doc.AppendChild(reply);
            reply.AppendChild(show);
            show.AppendChild(opmode);

            if (null != node)
            {
                // <profile>
                XmlElement profile = (XmlElement)node.ParentNode.SelectSingleNode("profile");
                {
                    if (null == profile)
                        throw new Exception("\"profile\" element must be specified");

                    validateProfile(profile);

                    XmlElement profileopmode = doc.CreateElement("profile");
                    profileopmode.SetAttribute("type", "current");

                    InternetFirewall fw = new InternetFirewall();
                    if (fw.Enable)
                    {
                        profileopmode.SetAttribute("firewall", "enabled");
                    }
                    else
                    {
                        profileopmode.SetAttribute("firewall", "disabled");
                    }

                    opmode.AppendChild(profileopmode);
                }
            }
            else
            {
                throw new Exception("not implemented");
            }

            Log.Result(doc.DocumentElement.OuterXml);
        }

        /// <summary>
        /// Dispatches set commands on the first child of &lt;set&gt;. Apart from portopening, these
        /// handlers write no reply, so their success shows only as exit code 0.
        /// </summary>
        protected static void processSet(XmlNode node)
        {
            if (null == node)
            {
                throw new Exception("No object type to set is specified");
            }

            switch (node.Name.ToLower())
            {
                case "allowedprogram":
                    {
                        throw new Exception("not implemented");
                    }

                case "icmpsetting":
                    {
                        setIcmpSetting(node);
                    }
                    break;

                case "multicastbroadcastresponse":
                    {
                        throw new Exception("not implemented");
                    }

                case "notifications":
                    {
                        throw new Exception("not implemented");
                    }

                case "opmode":
                    {
                        setOpMode(node);
                    }
                    break;

                case "portopening":
                    {
                        setPortOpening(node);
                    }
                    break;

                case "service":
                    {
                        throw new Exception("not implemented");
                    }

                case "default":
                    {
                        // <default config="name"/> replaces the whole rule set with a named one
                        // from the config file.
                        resetToDefault(node);
                    }
                    break;

                default:
                    {
                        throw new Exception(String.Format("unknown object type to add is specified ({0})", node.Value));
                    }
            }
        }

        /// <summary>
        /// Creates or updates a port mapping from option elements that are children of &lt;set&gt;:
        /// id, name, port, description, remote-addresses, protocol, action, profiles and mode. A
        /// present option element without its attribute throws, even for optional ones.
        /// </summary>
        protected static void setPortOpening(XmlNode node)
        {
            XmlNode parent = node.ParentNode;

            InternetFirewall fw = new InternetFirewall();

            ICFMode mode = fw.Mode;
            PortMapping oldMapping = null;
            {
                // With <id>, the existing rule is located by that name, and <name> may then rename
                // it.
                string oldId = getCommandOption(parent, "id", "value");
                if (null != oldId)
                {
                    oldMapping = findPortMapping(mode, oldId);
                }
            }

            // No <id>, or an id that matched nothing: the rule is looked up by the required
            // <name>, whose absence throws here. If that also finds nothing, a new rule is created
            // under that name.
            if (null == oldMapping)
            {
                oldMapping = findPortMapping(mode, getCommandOption(parent, "name", "value", true));
            }
            else
            {
                string newName = getCommandOption(parent, "name", "value");
                if (null != newName)
                {
                    PortMapping _mapping = findPortMapping(mode, newName);
                    // Fails only when a different rule already uses the new name; "renaming" a
                    // rule to its own name passes.
                    if (null != _mapping && oldMapping != _mapping)
                    {
                        throw new Exception(String.Format("Rule \"{0}\" already exists", newName));
                    }
                }
            }

            PortMapping newMapping = null;

            if (null != oldMapping)
            {
                // Update: each option falls back to the old value when its element is absent. The
                // single <port> value feeds both ports, each defaulting to its own old value;
                // target name and target address always carry over.
                newMapping = new PortMapping(
                    getCommandOption(parent, "port", "value", false, oldMapping.ExternalPort),
                    getCommandOption(parent, "port", "value", false, oldMapping.InternalPort),
                    getCommandOption(parent, "name", "value", false, oldMapping.Name),
                    getCommandOption(parent, "description", "value", false, oldMapping.Description),
                    oldMapping.TargetName,
                    oldMapping.TargetIPAddress,
                    getCommandOption(parent, "remote-addresses", "value", false, oldMapping.RemoteIPAddress),
                    getProtocolOption(parent, "protocol", "type", false, oldMapping.Protocol),
                    getActionOption(parent, "action", "type", false, oldMapping.Action),
                    getProfilesOption(parent, "profiles", "value", false, oldMapping.Profiles),
                    getModeOption(parent, "mode", "value", false, oldMapping.Enable)
                );

                // The old mapping is removed before the rebuilt one is added, so an update
                // replaces the rule instead of leaving two.
                mode.Remove(oldMapping);
            }
            else
            {
                // Create: <port> and <name> are required; everything else defaults to target
                // "localhost", empty description and remote addresses, TCP, allow, all profiles
                // (Int32.MaxValue sets every bit) and enabled.
                newMapping = new PortMapping(
                    getCommandOption(parent, "port", "value", true),
                    getCommandOption(parent, "port", "value", true),
                    getCommandOption(parent, "name", "value", true),
                    getCommandOption(parent, "description", "value", false, ""),
                    "localhost",
                    "",
                    getCommandOption(parent, "remote-addresses", "value", false, ""),
                    getProtocolOption(parent, "protocol", "type", false, NatProtocol.TCP),
                    getActionOption(parent, "action", "type", false, ICFRuleAction.ALLOW),
                    getProfilesOption(parent, "profiles", "value", false, Int32.MaxValue),
                    getModeOption(parent, "mode", "value", false, true)
                );
            }

            mode.Add(newMapping);

            // Writes the edited rule set back through the Mode setter, the same fetch, edit and
            // assign pattern the other set handlers use.
            fw.Mode = mode;

            XmlDocument doc = new XmlDocument();
            XmlElement reply = doc.CreateElement("reply");
            XmlElement set = doc.CreateElement("set");
            XmlElement portopening = doc.CreateElement("portopening");
            doc.AppendChild(reply).AppendChild(set).AppendChild(portopening);
            // The reply reports the rule's final name, which later commands use as its id.
            portopening.SetAttribute("id", newMapping.Name);

            Log.Result(doc.DocumentElement.OuterXml);
        }

        /// <summary>
        /// Options are positional siblings of &lt;icmpsetting&gt;: &lt;icmptype type="..."/&gt;,
        /// then a mode element whose name is not checked and whose value must be enable or disable,
        /// then &lt;profile type="current"/&gt;. E.g. &lt;set&gt;&lt;icmpsetting/&gt;&lt;icmptype
        /// type="AllowRedirect"/&gt;&lt;mode value="disable"/&gt;&lt;profile
        /// type="current"/&gt;&lt;/set&gt;.
        /// </summary>
        protected static void setIcmpSetting(XmlNode node)
        {
            // \icmpsettings\icmptype
            XmlElement icmpType = (XmlElement)node.NextSibling;
            if (icmpType.Name.ToLower() != "icmptype")
            {
                throw new Exception(String.Format("Wrong element name ({0}) for the icmpsettings, must be (icmptype)", icmpType.Name));
            }
            if (null == icmpType.Attributes.GetNamedItem("type"))
            {
                throw new Exception("Attribute \"type\" for the \"icmptype\" element must be specified\n");
            }

            bool enable = false;
            {
                XmlElement mode = (XmlElement)icmpType.NextSibling;
                if (null == mode)
                {
                    throw new Exception("\"mode\" element must be specified for the \"icmpsetting\" element\n");
                }
                if (null == mode.Attributes.GetNamedItem("value"))
                {
                    throw new Exception("Attribute \"value\" for the \"mode\" element must be specified\n");
                }

                string _mode = mode.Attributes.GetNamedItem("value").Value;
                // Matching ignores case; any other value throws before the firewall is read.
                switch (_mode.ToLower())
                {
                    case "enable":
                        {
                            enable = true;
                        }
                        break;

                    case "disable":
                        {
                            enable = false;
                        }
                        break;

                    default:
                        {
                            throw (new Exception(String.Format("Wrong IcmpSetting attribute \"value\" value ({0}) for the mode, must be \"enable\" or \"disable\"", _mode)));
                        }
                }
            }

            {
                // The profile is taken as the second sibling after icmptype, so element order
                // matters.
                XmlElement profile = (XmlElement)icmpType.NextSibling.NextSibling;
                if (null == profile)
                    throw new Exception("\"profile\" element must be specified");
                validateProfile(profile);

                InternetFirewall fw = new InternetFirewall();

                ICFMode mode = fw.Mode;
                // The type attribute is matched, ignoring case, against ICMP rule class names, the
                // same names show icmpsettings reports.
                IcmpSettingLookupVisitor visitor = new IcmpSettingLookupVisitor(icmpType.Attributes.GetNamedItem("type").Value);
                mode.Accept(visitor);
                IcmpSetting setting = visitor.Result;
                setting.Enable = enable;
                // Writes the modified rule set back through the Mode setter.
                fw.Mode = mode;
            }
        }

        /// <summary>
        /// Turns the firewall on or off. Expects &lt;mode value="enable|disable"/&gt; as the next
        /// sibling of &lt;opmode&gt;, then either an &lt;interface guid="..."/&gt; child of
        /// &lt;set&gt; to target one adapter or &lt;profile type="current"/&gt; for the
        /// parameterless firewall; when both are present, interface wins.
        /// </summary>
        protected static void setOpMode(XmlNode node)
        {
            XmlElement mode = (XmlElement)node.NextSibling;
            if (mode.Name.ToLower() != "mode")
            {
                throw new Exception(String.Format("Wrong element name ({0}) for the opmode, must be (mode)", mode.Name));
            }
            if (null == mode.Attributes.GetNamedItem("value"))
            {
                throw new Exception("Attribute \"value\" for the \"mode\" element must be specified\n");
            }
            
            bool enable;
            {
                string _mode = mode.Attributes.GetNamedItem("value").Value;
                switch (_mode.ToLower())
                {
                    case "enable":
                        {
                           enable = true;
                        }
                        break;

                    case "disable":
                        {
                            enable = false;
                        }
                        break;

                    default:
                        {
                            throw (new Exception(String.Format("Wrong protocol attribute \"value\" value ({0}) for the mode, must be \"enable\" or \"disable\"", _mode)));
                        }
                }
            }

            InternetFirewall fw = null;

            // <interface>
            XmlElement iface = (XmlElement)node.ParentNode.SelectSingleNode("interface");
            if (null != iface)
            {
                NetworkAdapter adapter = getAdapter(iface);
                if (null == adapter)
                    throw new Exception(String.Format("There is no adapter with {0} guid.", getAdapterGuid(iface)));

                fw = new InternetFirewall(adapter);
            }
            else
            {
                // <profile>
                XmlElement profile = (XmlElement)node.ParentNode.SelectSingleNode("profile");
                {
                    if (null == profile)
                        throw new Exception("Either \"interface\" or \"profile\" element must be specified");

                    validateProfile(profile);

                    fw = new InternetFirewall();
                }
            }

            // Applies the new state; no reply is written.
            fw.Enable = enable;
        }

        /// <summary>
        /// Returns the config path next to the executable when that file exists, otherwise the path
        /// one folder up, without checking that the second one exists.
        /// </summary>
        private static string FullConfigName
        {
            get
            {
                var fileName = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, configFileName);
                if (File.Exists(fileName))
                    return fileName;
                // Otherwise look one folder above the executable
                return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"..\" + configFileName);
            }
        }

        /// <summary>
        /// Replaces the current rule set with the named mode from the config file, e.g.
        /// &lt;set&gt;&lt;default config="name"/&gt;&lt;/set&gt;; an unknown name throws with the
        /// file path in the message.
        /// </summary>
        protected static void resetToDefault(XmlNode node)
        {
            if (null == node.Attributes.GetNamedItem("config"))
            {               
                throw new Exception("Attribute \"config\" for the \"default\" element must be specified\n");
            }

            string fullConfigName = FullConfigName;

            ICFConfig cfg = new ICFConfig(fullConfigName);
            // Looked up by the config attribute; a null result is treated below as an unknown
            // name.
            ICFMode mode = cfg[node.Attributes.GetNamedItem("config").Value];

            if (null == mode)
                throw new Exception(String.Format("There is no configuration mode with {0} name in config {1}.",
                    node.Attributes.GetNamedItem("config").Value, fullConfigName));

            InternetFirewall fw = new InternetFirewall();
            fw.Mode = mode;
        }

        /// <summary>
        /// Dispatches delete commands on the first child of &lt;delete&gt;; only portopening is
        /// handled.
        /// </summary>
        protected static void processDelete(XmlNode node)
        {
            if (null == node)
            {
                throw new Exception("No object type to delete is specified");
            }

            switch (node.Name.ToLower())
            {
                case "allowedprogram":
                    {
                        throw new Exception("not implemented");
                    }

                case "portopening":
                    {
                        deletePortOpening(node);
                    }
                    break;

                default:
                    {
                        throw new Exception(String.Format("unknown object type to add is specified ({0})", node.Value));
                    }
            }
        }

        /// <summary>
        /// Removes each rule named by an &lt;id value="..."/&gt; sibling following
        /// &lt;portopening&gt;, e.g. &lt;delete&gt;&lt;portopening/&gt;&lt;id value="a"/&gt;&lt;id
        /// value="b"/&gt;&lt;/delete&gt;. Siblings with other names are skipped, ids matching no
        /// rule are ignored, and the rule set is written back once after all removals.
        /// </summary>
        protected static void deletePortOpening(XmlNode portOpening)
        {
            InternetFirewall fw = new InternetFirewall();
            ICFMode mode = fw.Mode;
            XmlNode next = portOpening;

            while (null != (next = next.NextSibling))
            {
                // Returns null for siblings not named "id"; an <id> without a value attribute
                // throws, which aborts before anything is written back.
                string ruleId = getCommandOptionValue(next, "id", "value");
                if (null != ruleId)
                {
                    PortMapping mapping = findPortMapping(mode, ruleId);
                    if (null != mapping)
                    {
                        mode.Remove(mapping);
                    }
                }
            }

            fw.Mode = mode;
        }

        /// <summary>
        /// Returns the interface element's guid attribute, or throws when it is missing.
        /// </summary>
        protected static String getAdapterGuid(XmlNode iface)
        {
            if (null == iface.Attributes.GetNamedItem("guid"))
            {
                throw new Exception("Attribute \"guid\" for the \"interface\" element must be specified\n");
            }

            return iface.Attributes.GetNamedItem("guid").Value;
        }

        /// <summary>
        /// Finds the adapter whose configuration SettingID equals the requested guid, ignoring
        /// case; adapters without configuration are logged and skipped. Returns null when none
        /// matches.
        /// </summary>
        protected static NetworkAdapter getAdapter(XmlNode iface)
        {
            foreach (NetworkAdapter adapter in new NetworkAdapters())
            {
                NetworkAdapterConfiguration config = adapter.Configure();
                if (null == config)
                {
                    Log.Write(psacommon.LogType.INC, String.Format("Unsupported network adapter {0}", adapter.DeviceID));

                    continue;
                }

                // The guid is read on each iteration, so a missing guid attribute throws at the
                // first configured adapter.
                if (config.SettingID.ToLower() == getAdapterGuid(iface).ToLower())
                    return adapter;
            }

            return null;
        }

        /// <summary>
        /// Accepts only an element named profile, in any case, whose type is "current" in any case;
        /// any other type throws "Not implemented".
        /// </summary>
        protected static void validateProfile(XmlNode profile)
        {
            if (profile.Name.ToLower() != "profile")
            {
                throw new Exception(String.Format("Wrong element name ({0}) must be (profile)", profile.Name));
            }
            if (null == profile.Attributes.GetNamedItem("type"))
            {
                throw new Exception("Attribute \"type\" for the \"profile\" element must be specified\n");
            }
            if (profile.Attributes.GetNamedItem("type").Value.ToLower() != "current")
            {
                throw new Exception("Not implemented");
            }
        }

        /// <summary>
        /// Reads attributeName from the first child element of command named elementName. A missing
        /// element throws when required and otherwise returns defaultValue; a present element
        /// without the attribute always throws.
        /// </summary>
        static protected String getCommandOption(XmlNode command, string elementName, string attributeName,
            bool required = false, String defaultValue = null)
        {
            // The string indexer matches the element name exactly, so <Port> is not found when
            // "port" is asked for.
            XmlElement elem = command[elementName];
            if (null == elem)
            {
                if (required)
                {
                    throw new Exception(String.Format("Element \"{0}\" must be specified.",
                        elementName));
                }
                else
                {
                    return defaultValue;
                }
            }

            return getCommandOptionValue(elem, elementName, attributeName,
                required, defaultValue);
        }

        /// <summary>
        /// Same attribute read for a node already in hand. A node with another name counts as
        /// absent, throwing if required and otherwise returning defaultValue, which lets
        /// deletePortOpening scan mixed siblings.
        /// </summary>
        static protected String getCommandOptionValue(XmlNode optionNode, string elementName, string attributeName,
            bool required = false, String defaultValue = null)
        {
            if (elementName != optionNode.Name)
            {
                if (required)
                {
                    throw new Exception(String.Format("Element \"{0}\" must be specified.",
                        elementName));
                }
                else
                {
                    return defaultValue;
                }
            }

            XmlAttribute attr = optionNode.Attributes[attributeName];
            if (null == attr)
            {
                throw new Exception(String.Format("Attribute \"{0}\" for the \"{1}\" element must be specified.",
                    attributeName, elementName));
            }

            return attr.Value;
        }

        static protected NatProtocol getProtocolOption(XmlNode command, string elementName, string attributeName,
            bool required = false, NatProtocol defaultValue = NatProtocol.TCP)
        {
            // No default is passed on, so an absent element comes back as null and is mapped to
            // defaultValue below.
            string proto = getCommandOption(command, elementName, attributeName, required);

            if (null == proto)
                return defaultValue;

            // Accepts tcp or udp in any case; any other text throws.
            switch (proto.ToLower())
            {
                case "udp":
                    return NatProtocol.UDP;

                case "tcp":
                    return NatProtocol.TCP;

                default:
                    throw new Exception(String.Format("Wrong protocol value \"{0}\", " +
                            "must be \"tcp\" or \"udp\"",
                            proto));
            }
        }

        /// <summary>
        /// Parses allow or block in any case; an absent element yields defaultValue and any other
        /// text throws.
        /// </summary>
        static protected ICFRuleAction getActionOption(XmlNode command, string elementName, string attributeName,
            bool required = false, ICFRuleAction defaultValue = ICFRuleAction.ALLOW)
        {
            string act = getCommandOption(command, elementName, attributeName, required);

            if (null == act)
                return defaultValue;

            switch (act.ToLower())
            {
                case "allow":
                    return ICFRuleAction.ALLOW;

                case "block":
                    return ICFRuleAction.BLOCK;

                default:
                    throw new Exception(String.Format("Wrong action value \"{0}\", " +
                            "must be \"allow\" or \"block\"",
                            act));
            }
        }

        /// <summary>
        /// Builds a profile bitmask from a comma list, e.g. "domain, public" gives DOMAIN|PUBLIC.
        /// Spaces are trimmed, repeats are harmless because of the OR, and an empty or unknown
        /// entry throws. An absent element returns defaultValue, whose Int32.MaxValue sets every
        /// bit.
        /// </summary>
        static protected int getProfilesOption(XmlNode command, string elementName, string attributeName,
            bool required = false, int defaultValue = int.MaxValue)
        {
            String prof = getCommandOption(command, elementName, attributeName, required);

            if (null == prof)
                return defaultValue;

            int ret = 0;

            string[] splitpofiles = prof.Split(new char[] { ',' });
            foreach (string profString in splitpofiles)
            {
                switch (profString.Trim().ToLower())
                {
                    case "domain":
                        ret |= ((int)ICFRuleProfile.DOMAIN);
                        break;

                    case "private":
                        ret |= ((int)ICFRuleProfile.PRIVATE);
                        break;

                    case "public":
                        ret |= ((int)ICFRuleProfile.PUBLIC);
                        break;

                    default:
                        throw new Exception(String.Format("Wrong profiles value \"{0}\", " +
                            "must be comma-separated list of \"domain\", \"private\", or \"public\"",
                            prof));
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps enable to true and disable to false in any case; an absent element gives
        /// defaultValue and any other text throws.
        /// </summary>
        static protected bool getModeOption(XmlNode command, string elementName, string attributeName,
            bool required = false, bool defaultValue = true)
        {
            string mode = getCommandOption(command, elementName, attributeName, required);

            if (null == mode)
                return defaultValue;

            switch (mode.ToLower())
            {
                case "enable":
                    return true;

                case "disable":
                    return false;

                default:
                    throw new Exception(String.Format("Wrong mode value \"{0}\", " +
                            "must be \"enable\" or \"disable\"",
                            mode));
            }
        }

        /// <summary>
        /// Returns the first port mapping named ruleId, or null when none has that name.
        /// </summary>
        protected static PortMapping findPortMapping(ICFMode mode, string ruleId)
        {
            PortopeningLookupVisitor visitor = new PortopeningLookupVisitor(ruleId);

            mode.Accept(visitor);

            return visitor.Result;
        }
    }
}
