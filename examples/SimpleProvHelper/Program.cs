// Example of SimpleProvHelper.Helper as its host, the native DNS plug-in, uses it: stage a zone and
// its records, Commit, change and remove records, Commit, delete the zone, Commit.
// ./run SimpleProvHelperExample IP PORT PASSWORD [ZONE]
using System;
using System.Collections.Generic;
using SimpleProvHelper;

namespace SimpleProvHelperExample
{
	static class Program
	{
		static void Show(Helper helper, string zone)
		{
			foreach (DNSRec rec in helper.ZoneRecordList(zone))
				Console.WriteLine("  {0} {1} {2} {3}", rec.Name, rec.Type, rec.TTL, string.Join(" | ", rec.Params));
			helper.Clear();
		}

		static void Main(string[] args)
		{
			string zone = args.Length > 3 ? args[3] : "example.test";
			// The host's service check: true when the DNS service had to be started (it runs here).
			var helper = new Helper(args[0], args[2], args[1], start => false);
			helper.CheckConnection();

			helper.CreateZone(zone, Hosting.Primary, null, new[] { "127.0.0.2" }, null);
			helper.CreateRecord(zone, new DNSRec("@", "SOA", 3600, new[] { "ns1." + zone, "hostmaster." + zone }));
			helper.CreateRecord(zone, new DNSRec("@", "NS", 3600, new[] { "ns1." + zone }));
			helper.CreateRecord(zone, new DNSRec("www." + zone, "A", 600, new[] { "127.0.0.1" }));
			helper.CreateRecord(zone, new DNSRec("mail." + zone, "A", -1, new[] { "127.0.0.1" }));
			helper.CreateRecord(zone, new DNSRec("@", "TXT", 3600, new[] { "v=spf1 " + new string('a', 300) }));
			helper.Commit();
			Console.WriteLine("Created {0}:", zone);
			Show(helper, zone);

			helper.ModifyRecord(zone, "www." + zone, "A", new Dictionary<object, object> { { "TTL", 300 }, { 0, "127.0.0.3" } });
			helper.DeleteRecord(zone, "mail." + zone, "A");
			helper.Commit();
			Console.WriteLine("Changed {0}:", zone);
			Show(helper, zone);

			helper.DeleteZone(zone);
			helper.Commit();
			Console.WriteLine("Deleted {0}", zone);
		}
	}
}
