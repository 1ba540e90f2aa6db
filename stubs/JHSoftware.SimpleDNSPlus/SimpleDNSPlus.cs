// Stand-in for JHSoftware.SimpleDNSPlus, the .NET API through which the code drives the Simple DNS
// Plus server, which this machine lacks. No server runs: each request of a Connection checks the
// address, port and password as the server would (a loopback address, the server's port, its
// password) against the server's settings under HKLM\SOFTWARE\JHSoftware\SimpleDNSPlus (Port,
// Password, ZonesFolder; written by stubs/setup), then reads or writes the zones themselves, one
// XML file per zone in ZonesFolder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Microsoft.Win32;

namespace JHSoftware.SimpleDNSPlus
{
	public class Connection
	{
		readonly string address, password;
		readonly int port;

		public Connection(string address, int port) : this(address, port, "")
		{
		}

		public Connection(string address, int port, string password)
		{
			this.address = address;
			this.port = port;
			this.password = password ?? "";
		}

		/// <summary>
		/// The server's zones folder, once the request got through: nothing answers on another
		/// address or port, and the server refuses another password.
		/// </summary>
		string ZonesFolder()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JHSoftware\SimpleDNSPlus"))
			{
				IPAddress ip;
				bool local = address == "localhost" || IPAddress.TryParse(address, out ip) && IPAddress.IsLoopback(ip);
				if (key == null || !local || port != Convert.ToInt32(key.GetValue("Port")))
					throw new WebException($"Unable to connect to the DNS server at {address}:{port}", WebExceptionStatus.ConnectFailure);
				if (password != (string)key.GetValue("Password", ""))
					throw new WebException("The DNS server refused the request: invalid password", WebExceptionStatus.ProtocolError);
				string folder = (string)key.GetValue("ZonesFolder");
				Directory.CreateDirectory(folder);
				return folder;
			}
		}

		string ZoneFile(string zoneName)
		{
			return Path.Combine(ZonesFolder(), zoneName.TrimEnd('.').ToLowerInvariant() + ".xml");
		}

		public ZoneList GetZoneList()
		{
			var list = new ZoneList();
			foreach (string file in Directory.GetFiles(ZonesFolder(), "*.xml"))
				list.Add(new ZoneListItem((string)XElement.Load(file).Attribute("name")));
			return list;
		}

		/// <summary>The zone, or null when the server has none of that name.</summary>
		public DNSZone GetZone(string zoneName)
		{
			string file = ZoneFile(zoneName);
			return File.Exists(file) ? DNSZone.Load(file) : null;
		}

		/// <summary>
		/// A new zone, stored at once, with its SOA record first (primary name server, responsible
		/// person, serial, refresh, retry, expire, minimum TTL) and an NS record at its apex.
		/// </summary>
		public DNSZone CreateZone(string zoneName, string primaryNS, string responsible)
		{
			string file = ZoneFile(zoneName);
			if (File.Exists(file))
				throw new InvalidOperationException($"Zone {zoneName} already exists");
			var zone = new DNSZone(zoneName);
			zone.Records.Add(zoneName, "SOA", new[] { primaryNS, responsible ?? "", "1", "3600", "600", "1209600", "3600" });
			zone.Records.Add(zoneName, "NS", new[] { primaryNS });
			zone.Save(file);
			return zone;
		}

		public void RemoveZone(string zoneName)
		{
			string file = ZoneFile(zoneName);
			if (!File.Exists(file))
				throw new InvalidOperationException($"Zone {zoneName} not found");
			File.Delete(file);
		}

		/// <summary>Stores the zone as given; incrementSerial first counts its SOA serial up.</summary>
		public void UpdateZone(DNSZone zone, bool incrementSerial)
		{
			string file = ZoneFile(zone.Name);
			DNSRecord soa = zone.Records.FirstOrDefault(r => r.Type == "SOA");
			uint serial;
			if (incrementSerial && soa != null && uint.TryParse(soa.DataFields[2], out serial))
				soa.DataFields[2] = (serial + 1).ToString();
			zone.Save(file);
		}

		/// <summary>Empties the server's cache of answers; the stand-in answers no queries and keeps none.</summary>
		public void ClearCache()
		{
			ZonesFolder();
		}
	}

	public class ZoneListItem
	{
		public ZoneListItem(string zoneName)
		{
			ZoneName = zoneName;
		}

		public string ZoneName { get; }
	}

	public class ZoneList : IEnumerable<ZoneListItem>
	{
		readonly List<ZoneListItem> items = new List<ZoneListItem>();

		internal void Add(ZoneListItem item)
		{
			items.Add(item);
		}

		public IEnumerator<ZoneListItem> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class DNSZone
	{
		internal DNSZone(string name)
		{
			Name = name;
			Records = new DNSRecordList();
		}

		public string Name { get; }
		/// <summary>The primary server's address for a secondary zone; empty for a primary one.</summary>
		public string PrimaryIP { get; set; } = "";
		/// <summary>The addresses allowed to transfer the zone, separated by spaces.</summary>
		public string AllowZoneTransfer { get; set; } = "";
		public DNSRecordList Records { get; }

		internal static DNSZone Load(string file)
		{
			XElement x = XElement.Load(file);
			var zone = new DNSZone((string)x.Attribute("name"))
			{
				PrimaryIP = (string)x.Attribute("primaryIP"),
				AllowZoneTransfer = (string)x.Attribute("allowZoneTransfer"),
			};
			foreach (XElement r in x.Elements("record"))
				zone.Records.Add((string)r.Attribute("name"), (string)r.Attribute("type"),
					r.Elements("data").Select(d => d.Value).ToArray()).TTL = (int)r.Attribute("ttl");
			return zone;
		}

		internal void Save(string file)
		{
			new XElement("zone", new XAttribute("name", Name), new XAttribute("primaryIP", PrimaryIP ?? ""),
				new XAttribute("allowZoneTransfer", AllowZoneTransfer ?? ""),
				Records.Select(r => new XElement("record", new XAttribute("name", r.Name), new XAttribute("type", r.Type),
					new XAttribute("ttl", r.TTL), r.DataFields.Select(d => new XElement("data", d))))).Save(file);
		}
	}

	/// <summary>A zone's records in their order; names compare without case, as in DNS.</summary>
	public class DNSRecordList : IEnumerable<DNSRecord>
	{
		readonly List<DNSRecord> records = new List<DNSRecord>();

		public DNSRecord this[int index] => records[index];

		public DNSRecord Add(string name, string type, string[] dataFields)
		{
			var record = new DNSRecord(name, type.ToUpperInvariant(), (string[])dataFields.Clone());
			records.Add(record);
			return record;
		}

		/// <summary>Removes every record of the name but the zone's SOA record, which a zone always keeps.</summary>
		public void Remove(string name)
		{
			records.RemoveAll(r => Same(r.Name, name) && r.Type != "SOA");
		}

		public void Remove(string name, string type)
		{
			records.RemoveAll(r => Same(r.Name, name) && Same(r.Type, type));
		}

		/// <summary>The index of the record with this name, type and data, or -1.</summary>
		public int IndexOf(string name, string type, string[] dataFields)
		{
			return records.FindIndex(r => Same(r.Name, name) && Same(r.Type, type) && r.DataFields.SequenceEqual(dataFields));
		}

		static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

		public IEnumerator<DNSRecord> GetEnumerator() => records.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class DNSRecord
	{
		internal DNSRecord(string name, string type, string[] dataFields)
		{
			Name = name;
			Type = type;
			DataFields = dataFields;
		}

		public string Name { get; }
		public string Type { get; }
		public int TTL { get; set; } = 3600;
		public string[] DataFields { get; }
	}
}
