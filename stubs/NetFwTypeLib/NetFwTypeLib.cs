// Stand-in for the Windows Firewall COM interop library (NetFwTypeLib), which this machine lacks:
// the interfaces and enums with the members that welratixipdevice uses, and managed objects
// (NetFwMgr, NetFwPolicy2, NetFwRule) that keep the firewall's rules and profile settings in an
// XML file, so that they last from one run to the next. The file is $NETFW_STATE, else
// var/firewall.xml beside the bin folder that holds this library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;

namespace NetFwTypeLib
{
	public enum NET_FW_PROFILE_TYPE_ { NET_FW_PROFILE_DOMAIN = 0, NET_FW_PROFILE_STANDARD = 1, NET_FW_PROFILE_CURRENT = 2 }
	public enum NET_FW_PROFILE_TYPE2_ { NET_FW_PROFILE2_DOMAIN = 1, NET_FW_PROFILE2_PRIVATE = 2, NET_FW_PROFILE2_PUBLIC = 4 }
	public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1 }
	public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1, NET_FW_RULE_DIR_OUT = 2 }
	public enum NET_FW_IP_VERSION_ { NET_FW_IP_VERSION_V4 = 0, NET_FW_IP_VERSION_V6 = 1, NET_FW_IP_VERSION_ANY = 2 }
	public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_TCP = 6, NET_FW_IP_PROTOCOL_UDP = 17 }

	public interface INetFwIcmpSettings
	{
		bool AllowInboundEchoRequest { get; set; }
		bool AllowInboundMaskRequest { get; set; }
		bool AllowInboundRouterRequest { get; set; }
		bool AllowInboundTimestampRequest { get; set; }
		bool AllowOutboundDestinationUnreachable { get; set; }
		bool AllowOutboundParameterProblem { get; set; }
		bool AllowOutboundSourceQuench { get; set; }
		bool AllowOutboundTimeExceeded { get; set; }
		bool AllowRedirect { get; set; }
	}

	public interface INetFwProfile
	{
		NET_FW_PROFILE_TYPE_ Type { get; }
		bool FirewallEnabled { get; set; }
		bool ExceptionsNotAllowed { get; set; }
		INetFwIcmpSettings IcmpSettings { get; }
	}

	public interface INetFwPolicy
	{
		INetFwProfile CurrentProfile { get; }
		INetFwProfile GetProfileByType(NET_FW_PROFILE_TYPE_ profileType);
	}

	public interface INetFwMgr
	{
		INetFwPolicy LocalPolicy { get; }
		NET_FW_PROFILE_TYPE_ CurrentProfileType { get; }
		void RestoreDefaults();
		void IsPortAllowed(string imageFileName, NET_FW_IP_VERSION_ IpVersion, int portNumber, string localAddress, NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted);
		void IsIcmpTypeAllowed(NET_FW_IP_VERSION_ IpVersion, string localAddress, byte Type, out object allowed, out object restricted);
	}

	public interface INetFwRule
	{
		string Name { get; set; }
		string Description { get; set; }
		int Protocol { get; set; }
		string LocalPorts { get; set; }
		string LocalAddresses { get; }
		string RemoteAddresses { get; set; }
		NET_FW_RULE_DIRECTION_ Direction { get; set; }
		string InterfaceTypes { get; set; }
		bool Enabled { get; set; }
		string Grouping { get; set; }
		int Profiles { get; set; }
		NET_FW_ACTION_ Action { get; set; }
	}

	public interface INetFwRules : IEnumerable
	{
		void Add(INetFwRule rule);
		void Remove(string name);
	}

	public interface INetFwPolicy2
	{
		int CurrentProfileTypes { get; }
		object get_ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType);
		void set_ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType, object interfaces);
		void set_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, bool enabled);
		INetFwRules Rules { get; }
	}

	/// <summary>
	/// The firewall's state: one XML document, loaded once per process and written back after
	/// every change. Root attribute CurrentProfileTypes; one "profile2" element per profile bit
	/// (FirewallEnabled, "exclude" children), one "profile" element per old-style profile
	/// (ExceptionsNotAllowed and the ICMP flags), one "rule" element per rule.
	/// </summary>
	static class Store
	{
		static XmlDocument doc;

		public static string FileName
		{
			get
			{
				return Environment.GetEnvironmentVariable("NETFW_STATE")
					?? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location), "..", "var", "firewall.xml"));
			}
		}

		public static XmlElement Root
		{
			get
			{
				if (doc == null)
				{
					doc = new XmlDocument();
					if (File.Exists(FileName))
						doc.Load(FileName);
					else
						Reset();
				}
				return doc.DocumentElement;
			}
		}

		/// <summary>
		/// The state of a new machine: a private network, every profile on, no rules, no ICMP.
		/// </summary>
		public static void Reset()
		{
			doc = new XmlDocument();
			XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("firewall"));
			root.SetAttribute("CurrentProfileTypes", "2");
			for (int type = 1; type <= 4; type <<= 1)
				Element(root, "profile2", type).SetAttribute("FirewallEnabled", "true");
			for (int type = 0; type <= 1; ++type)
				Element(root, "profile", type).SetAttribute("ExceptionsNotAllowed", "false");
			Save();
		}

		public static XmlElement Element(XmlElement root, string name, int type)
		{
			XmlElement e = (XmlElement)root.SelectSingleNode(name + "[@type='" + type + "']");
			if (e == null)
			{
				e = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement(name));
				e.SetAttribute("type", type.ToString());
			}
			return e;
		}

		public static XmlElement NewElement(string name)
		{
			return Root.OwnerDocument.CreateElement(name);
		}

		public static void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FileName));
			doc.Save(FileName);
		}

		public static bool Get(XmlElement e, string name)
		{
			return e.GetAttribute(name) == "true";
		}

		/// <summary>
		/// Sets an attribute, and writes the file when the element belongs to the state (a new
		/// rule does not until it is added).
		/// </summary>
		public static void Set(XmlElement e, string name, object value)
		{
			e.SetAttribute(name, value is bool ? value.ToString().ToLower() : value.ToString());
			if (e.ParentNode != null)
				Save();
		}

		public static COMException InvalidArg(string what, string value)
		{
			return new COMException(string.Format("Invalid {0}: \"{1}\"", what, value), unchecked((int)0x80070057));
		}
	}

	public class NetFwRule : INetFwRule
	{
		internal readonly XmlElement element;

		public NetFwRule()
		{
			element = Store.NewElement("rule");
			element.SetAttribute("Protocol", "256");
			element.SetAttribute("LocalPorts", "*");
			element.SetAttribute("LocalAddresses", "*");
			element.SetAttribute("RemoteAddresses", "*");
			element.SetAttribute("Direction", "1");
			element.SetAttribute("Profiles", int.MaxValue.ToString());
			element.SetAttribute("Action", "1");
		}

		internal NetFwRule(XmlElement element)
		{
			this.element = element;
		}

		public string Name { get { return element.GetAttribute("Name"); } set { Store.Set(element, "Name", value); } }
		public string Description { get { return element.GetAttribute("Description"); } set { Store.Set(element, "Description", value ?? ""); } }
		public int Protocol { get { return int.Parse(element.GetAttribute("Protocol")); } set { Store.Set(element, "Protocol", value); } }
		public string LocalAddresses { get { return element.GetAttribute("LocalAddresses"); } }
		public NET_FW_RULE_DIRECTION_ Direction { get { return (NET_FW_RULE_DIRECTION_)int.Parse(element.GetAttribute("Direction")); } set { Store.Set(element, "Direction", (int)value); } }
		public string InterfaceTypes { get { return element.GetAttribute("InterfaceTypes"); } set { Store.Set(element, "InterfaceTypes", value); } }
		public bool Enabled { get { return Store.Get(element, "Enabled"); } set { Store.Set(element, "Enabled", value); } }
		public string Grouping { get { return element.GetAttribute("Grouping"); } set { Store.Set(element, "Grouping", value); } }
		public int Profiles { get { return int.Parse(element.GetAttribute("Profiles")); } set { Store.Set(element, "Profiles", value); } }
		public NET_FW_ACTION_ Action { get { return (NET_FW_ACTION_)int.Parse(element.GetAttribute("Action")); } set { Store.Set(element, "Action", (int)value); } }

		/// <summary>
		/// "*" or a comma-separated list of ports and port ranges ("80,8000-8080"), 1 to 65535.
		/// </summary>
		public string LocalPorts
		{
			get { return element.GetAttribute("LocalPorts"); }
			set
			{
				if (value != "*" && Ports(value) == null)
					throw Store.InvalidArg("port list", value);
				Store.Set(element, "LocalPorts", value);
			}
		}

		/// <summary>
		/// "*" (also for an empty list) or a comma-separated list of addresses, subnets and
		/// ranges; kept in the firewall's form, a single IPv4 address as a.b.c.d/255.255.255.255
		/// and a prefix length as a dotted mask.
		/// </summary>
		public string RemoteAddresses
		{
			get { return element.GetAttribute("RemoteAddresses"); }
			set
			{
				string addresses = string.IsNullOrEmpty(value) || value == "*" ? "*" : Addresses(value);
				if (addresses == null)
					throw Store.InvalidArg("address list", value);
				Store.Set(element, "RemoteAddresses", addresses);
			}
		}

		/// <summary>
		/// The ranges of a port list, or null when it is not one.
		/// </summary>
		internal static List<int[]> Ports(string list)
		{
			var ranges = new List<int[]>();
			foreach (string item in (list ?? "").Split(','))
			{
				string[] ends = item.Trim().Split('-');
				int low, high = 0;
				if (ends.Length > 2 || !int.TryParse(ends[0], out low) || !int.TryParse(ends[ends.Length - 1], out high)
					|| low < 1 || high > 65535 || low > high)
					return null;
				ranges.Add(new int[] { low, high });
			}
			return ranges;
		}

		static string Addresses(string list)
		{
			var result = new List<string>();
			foreach (string entry in list.Split(','))
			{
				string item = entry.Trim();
				string[] parts = item.Split('/');
				IPAddress address;
				int bits;
				if (item.Split('-').Length == 2)
				{
					foreach (string end in item.Split('-'))
						if (!IPAddress.TryParse(end, out address))
							return null;
					result.Add(item);
				}
				else if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out address))
					return null;
				else
				{
					bool v4 = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
					string mask = parts.Length == 2 ? parts[1] : v4 ? "32" : "128";
					IPAddress dotted;
					if (int.TryParse(mask, out bits) && bits >= 0 && bits <= (v4 ? 32 : 128))
						result.Add(parts[0] + "/" + (v4 ? new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)(bits == 0 ? 0 : uint.MaxValue << (32 - bits))))).ToString() : mask));
					else if (v4 && mask.Split('.').Length == 4 && IPAddress.TryParse(mask, out dotted))
						result.Add(item);
					else
						return null;
				}
			}
			return string.Join(",", result);
		}
	}

	public class NetFwPolicy2 : INetFwPolicy2
	{
		class RuleList : INetFwRules
		{
			public void Add(INetFwRule rule)
			{
				Store.Root.AppendChild(((NetFwRule)rule).element);
				Store.Save();
			}

			public void Remove(string name)
			{
				foreach (XmlNode rule in Store.Root.SelectNodes("rule"))
					if (((XmlElement)rule).GetAttribute("Name") == name)
						Store.Root.RemoveChild(rule);
				Store.Save();
			}

			public IEnumerator GetEnumerator()
			{
				var rules = new List<INetFwRule>();
				foreach (XmlElement rule in Store.Root.SelectNodes("rule"))
					rules.Add(new NetFwRule(rule));
				return rules.GetEnumerator();
			}
		}

		public int CurrentProfileTypes
		{
			// In this stub, the current profile types are read from the stored file (2, private,
			// after Reset). Windows instead reports the profiles of the networks it has detected.
			get { return int.Parse(Store.Root.GetAttribute("CurrentProfileTypes")); }
		}

		public object get_ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType)
		{
			XmlNodeList names = Store.Element(Store.Root, "profile2", (int)profileType).SelectNodes("exclude");
			if (names.Count == 0)
				return null;
			object[] result = new object[names.Count];
			for (int i = 0; i < names.Count; ++i)
				result[i] = names[i].InnerText;
			return result;
		}

		public void set_ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType, object interfaces)
		{
			XmlElement profile = Store.Element(Store.Root, "profile2", (int)profileType);
			foreach (XmlNode name in profile.SelectNodes("exclude"))
				profile.RemoveChild(name);
			foreach (object name in (object[])interfaces)
				profile.AppendChild(profile.OwnerDocument.CreateElement("exclude")).InnerText = (string)name;
			Store.Save();
		}

		public void set_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, bool enabled)
		{
			Store.Set(Store.Element(Store.Root, "profile2", (int)profileType), "FirewallEnabled", enabled);
		}

		public INetFwRules Rules
		{
			get { return new RuleList(); }
		}
	}

	/// <summary>
	/// An old-style profile: the domain profile stands for the domain bit of the new profiles,
	/// the standard one for the private and public bits (those that are current, else private).
	/// </summary>
	class NetFwProfile : INetFwProfile, INetFwIcmpSettings
	{
		readonly XmlElement element;
		readonly NET_FW_PROFILE_TYPE_ type;

		public NetFwProfile(NET_FW_PROFILE_TYPE_ type)
		{
			if (type == NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_CURRENT)
				type = (new NetFwPolicy2().CurrentProfileTypes & 1) != 0 ? NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN : NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_STANDARD;
			this.type = type;
			element = Store.Element(Store.Root, "profile", (int)type);
		}

		public NET_FW_PROFILE_TYPE_ Type { get { return type; } }

		IEnumerable<XmlElement> Profiles2
		{
			get
			{
				int bits = type == NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN ? 1 : 6 & new NetFwPolicy2().CurrentProfileTypes;
				for (int bit = 1; bit <= 4; bit <<= 1)
					if (((bits == 0 ? 2 : bits) & bit) != 0)
						yield return Store.Element(Store.Root, "profile2", bit);
			}
		}

		public bool FirewallEnabled
		{
			get
			{
				foreach (XmlElement profile in Profiles2)
					if (!Store.Get(profile, "FirewallEnabled"))
						return false;
				return true;
			}
			set
			{
				foreach (XmlElement profile in Profiles2)
					Store.Set(profile, "FirewallEnabled", value);
			}
		}

		public bool ExceptionsNotAllowed { get { return Store.Get(element, "ExceptionsNotAllowed"); } set { Store.Set(element, "ExceptionsNotAllowed", value); } }
		public INetFwIcmpSettings IcmpSettings { get { return this; } }

		public bool AllowInboundEchoRequest { get { return Store.Get(element, "AllowInboundEchoRequest"); } set { Store.Set(element, "AllowInboundEchoRequest", value); } }
		public bool AllowInboundMaskRequest { get { return Store.Get(element, "AllowInboundMaskRequest"); } set { Store.Set(element, "AllowInboundMaskRequest", value); } }
		public bool AllowInboundRouterRequest { get { return Store.Get(element, "AllowInboundRouterRequest"); } set { Store.Set(element, "AllowInboundRouterRequest", value); } }
		public bool AllowInboundTimestampRequest { get { return Store.Get(element, "AllowInboundTimestampRequest"); } set { Store.Set(element, "AllowInboundTimestampRequest", value); } }
		public bool AllowOutboundDestinationUnreachable { get { return Store.Get(element, "AllowOutboundDestinationUnreachable"); } set { Store.Set(element, "AllowOutboundDestinationUnreachable", value); } }
		public bool AllowOutboundParameterProblem { get { return Store.Get(element, "AllowOutboundParameterProblem"); } set { Store.Set(element, "AllowOutboundParameterProblem", value); } }
		public bool AllowOutboundSourceQuench { get { return Store.Get(element, "AllowOutboundSourceQuench"); } set { Store.Set(element, "AllowOutboundSourceQuench", value); } }
		public bool AllowOutboundTimeExceeded { get { return Store.Get(element, "AllowOutboundTimeExceeded"); } set { Store.Set(element, "AllowOutboundTimeExceeded", value); } }
		public bool AllowRedirect { get { return Store.Get(element, "AllowRedirect"); } set { Store.Set(element, "AllowRedirect", value); } }
	}

	public class NetFwMgr : INetFwMgr, INetFwPolicy
	{
		public INetFwPolicy LocalPolicy { get { return this; } }
		public INetFwProfile CurrentProfile { get { return new NetFwProfile(NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_CURRENT); } }
		public NET_FW_PROFILE_TYPE_ CurrentProfileType { get { return CurrentProfile.Type; } }

		public INetFwProfile GetProfileByType(NET_FW_PROFILE_TYPE_ profileType)
		{
			return new NetFwProfile(profileType);
		}

		public void RestoreDefaults()
		{
			// In this stub, restoring defaults removes every rule and writes the new-machine
			// state. Windows' RestoreDefaults brings back the firewall's default rules instead.
			Store.Reset();
		}

		/// <summary>
		/// Allowed when the current profile's firewall is off, or an enabled inbound rule of that
		/// protocol allows the port and none blocks it.
		/// </summary>
		public void IsPortAllowed(string imageFileName, NET_FW_IP_VERSION_ IpVersion, int portNumber, string localAddress, NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted)
		{
			// Unlike the Windows firewall, which weighs the program, IP version and local address,
			// this stub ignores imageFileName, IpVersion and localAddress, and sets restricted
			// only to false. The answer comes from enabled inbound rules of the same protocol
			// whose ports include portNumber, without regard to their profiles or addresses.
			bool allow = false, block = false;
			foreach (INetFwRule rule in new NetFwPolicy2().Rules)
			{
				if (!rule.Enabled || rule.Direction != NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN || rule.Protocol != (int)ipProtocol)
					continue;
				foreach (int[] range in rule.LocalPorts == "*" ? new List<int[]> { new int[] { 1, 65535 } } : NetFwRule.Ports(rule.LocalPorts))
					if (range[0] <= portNumber && portNumber <= range[1])
					{
						allow |= rule.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
						block |= rule.Action == NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
					}
			}
			allowed = !CurrentProfile.FirewallEnabled || (allow && !block);
			restricted = false;
		}

		/// <summary>
		/// The ICMP types of the nine settings: echo 8, mask 17, router 10, timestamp 13 requests
		/// in; destination unreachable 3, parameter problem 12, source quench 4, time exceeded 11
		/// out; redirect 5.
		/// </summary>
		public void IsIcmpTypeAllowed(NET_FW_IP_VERSION_ IpVersion, string localAddress, byte Type, out object allowed, out object restricted)
		{
			// This stub ignores IpVersion and localAddress and sets restricted only to false. The
			// answer comes from the current profile's stored ICMP flags and nothing else, unlike
			// Windows, which takes the IP version and local address into account.
			INetFwIcmpSettings icmp = CurrentProfile.IcmpSettings;
			switch (Type)
			{
				case 8: allowed = icmp.AllowInboundEchoRequest; break;
				case 17: allowed = icmp.AllowInboundMaskRequest; break;
				case 10: allowed = icmp.AllowInboundRouterRequest; break;
				case 13: allowed = icmp.AllowInboundTimestampRequest; break;
				case 3: allowed = icmp.AllowOutboundDestinationUnreachable; break;
				case 12: allowed = icmp.AllowOutboundParameterProblem; break;
				case 4: allowed = icmp.AllowOutboundSourceQuench; break;
				case 11: allowed = icmp.AllowOutboundTimeExceeded; break;
				case 5: allowed = icmp.AllowRedirect; break;
				default: allowed = false; break;
			}
			restricted = false;
		}
	}
}
