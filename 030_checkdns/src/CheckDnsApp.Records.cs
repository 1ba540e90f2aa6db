using System;
using System.Collections.Generic;
using System.Net;
using psacommon;
using psadnslib;

namespace checkdns
{
	partial class CheckDnsApp
	{
		/// <summary>
		/// Compares the A records of the domain's name, or of prefix.name, with the domain's web IP
		/// addresses in the panel: a name without A records, or a record that points to another
		/// address, is an error; a panel address that no record names is a warning.
		/// </summary>
		private void checkARecords(string prefix)
		{
			string name = prefix.Length == 0 ? domain.Name : prefix + "." + domain.Name;
			List<IPAddress> found = new List<IPAddress>();
			foreach(DnsWrapper record in getRecords(name, DnsRecordType.A))
			{
				if(record.RecordType != DnsRecordType.A)
					continue;

				IPAddress address = (IPAddress)record.RecordData;
				found.Add(address);
				if(domain.IpAddresses.Contains(address))
					Log.Write(LogType.VERBOSE, String.Format("A record {0} -> {1}: ok", name, address));
				else
					Log.Write(LogType.VERBOSE, String.Format("*** Error     : A record {0} -> {1} is not an IP address of the domain in the panel ({2})",
						name, address, String.Join(", ", domain.IpAddresses)));
			}

			if(found.Count == 0)
			{
				Log.Write(LogType.VERBOSE, String.Format("*** Error     : {0} has no A record", name));
				return;
			}
			foreach(IPAddress address in domain.IpAddresses)
			{
				if(!found.Contains(address))
					Log.Write(LogType.VERBOSE, String.Format("*** Warning   : {0} has no A record for the panel's IP address {1}", name, address));
			}
		}

		/// <summary>
		/// Lists the domain's MX records and checks the A records of each mail exchanger in the
		/// domain; no MX record, or an exchanger outside the domain, is a warning.
		/// </summary>
		private void checkMXRecords()
		{
			int count = 0;
			foreach(DnsWrapper record in getRecords(domain.Name, DnsRecordType.MX))
			{
				if(record.RecordType != DnsRecordType.MX)
					continue;

				MXRecord mx = (MXRecord)record.RecordData;
				count++;
				Log.Write(LogType.VERBOSE, String.Format("MX record {0} -> {1} (preference {2})", domain.Name, mx.Exchange, mx.Preference));
				string suffix = "." + domain.Name;
				if(String.Compare(mx.Exchange, domain.Name, true) == 0)
					checkARecords("");
				else if(mx.Exchange.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
					checkARecords(mx.Exchange.Substring(0, mx.Exchange.Length - suffix.Length));
				else
					Log.Write(LogType.VERBOSE, String.Format("*** Warning   : mail exchanger {0} is outside the domain {1}", mx.Exchange, domain.Name));
			}

			if(count == 0)
				Log.Write(LogType.VERBOSE, String.Format("*** Warning   : {0} has no MX record", domain.Name));
		}
	}
}
