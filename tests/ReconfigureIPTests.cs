using System;
using System.IO;
using System.Linq;
using System.Net;
using PsaFactory;
using reconfigurator;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The reconfigurator's Change IP Addresses window on an address of the admin's pool (on this
	/// machine's adapter lo) and a domain whose zone holds it, seeded in the checkout's database.
	/// </summary>
	public class ReconfigureIPTests
	{
		static string ToolsLog => File.Exists(Path.Combine(Programs.Bin, "..", "var", "tools.log")) ? File.ReadAllText(Path.Combine(Programs.Bin, "..", "var", "tools.log")) : "";

		static string Row(string sql, int id)
		{
			using (var rs = Psafactory.psa.db.query(sql, id))
				return rs.next() ? rs[0] + " " + rs[1] + " " + rs[2] : null;
		}

		/// <summary>
		/// Maps 198.51.100.10/24 to 198.51.100.20/24 and applies it; a second zone of the address
		/// is named by domainName (its rows get id + 1).
		/// </summary>
		static void MapAndApply(int id, string domainName)
		{
			var db = Psafactory.psa.db;
			// Every row uses id, except that the second domain, its zone and its record use id +
			// 1.
			db.execute("INSERT INTO ServiceNodes (id, ipAddress) VALUES ('?', 'local')", id);
			db.execute("INSERT INTO ip_addresses (id, serviceNodeId, ip_address, mask, iface) VALUES ('?', '?', '198.51.100.10', '24', 'lo')", id, id);
			db.execute("INSERT INTO ip_pool (id, ip_address_id, type) VALUES ('?', '?', 'exclusive')", id, id);
			db.execute("INSERT INTO clients (id, login, type, pool_id) VALUES ('?', '?', 'admin', '?')", id, "ipchange" + id, id);
			for (int i = 0; i < 2; i++)
			{
				// i = 0 gives ipchange<id>.test and i = 1 gives domainName; an empty domainName
				// leaves that zone without a name.
				db.execute("INSERT INTO domains (id, name, dns_zone_id) VALUES ('?', '?', '?')", id + i, i == 0 ? "ipchange" + id + ".test" : domainName, id + i);
				db.execute("INSERT INTO dns_recs (id, dns_zone_id, type, host, val, displayVal) VALUES ('?', '?', 'A', 'www.', '198.51.100.10', '198.51.100.10')", id + i, id + i);
			}
			using (var reconfigure = new ReconfigureIP())
			{
				// Single picks the mapping whose old address has the seeded id, and throws if none
				// or several match.
				IPAddressMap map = reconfigure.Mapping.Cast<IPAddressMap>().Single(m => m.Old.Id == id.ToString());
				// Only the address changes: the adapter is still lo and the mask still 24. Checked
				// marks the entry for Apply.
				map.New = new InterfaceIPAddress("lo", IPAddress.Parse("198.51.100.20"), IPMask.Parse("24"), false);
				map.Checked = true;
				reconfigure.Apply();
			}
		}

		static void Delete(int id)
		{
			var db = Psafactory.psa.db;
			// Both zones' rows go first, then the rest in the reverse order of their insertion.
			db.execute("DELETE FROM dns_recs WHERE id IN ('?', '?')", id, id + 1);
			db.execute("DELETE FROM domains WHERE id IN ('?', '?')", id, id + 1);
			db.execute("DELETE FROM clients WHERE id='?'", id);
			db.execute("DELETE FROM ip_pool WHERE id='?'", id);
			db.execute("DELETE FROM ip_addresses WHERE id='?'", id);
			db.execute("DELETE FROM ServiceNodes WHERE id='?'", id);
		}

		[Fact]
		public void ApplyChangesTheRowsAndTellsEachTool()
		{
			int id = new Random().Next(100000, 900000);
			int logged = ToolsLog.Length;
			try
			{
				MapAndApply(id, "ipchange" + id + ".example");
				Assert.Equal("198.51.100.20 24 lo", Row("SELECT ip_address, mask, iface FROM ip_addresses WHERE id='?'", id));
				Assert.Equal("198.51.100.20 198.51.100.20 www.", Row("SELECT val, displayVal, host FROM dns_recs WHERE id='?'", id));
				string log = ToolsLog.Substring(logged);
				foreach (string call in new[] { "ifmng.exe --add lo 198.51.100.20 255.255.255.0", "dnsmng.exe --update --zone-name=ipchange" + id + ".test",
					"dnsmng.exe --update --zone-name=ipchange" + id + ".example", "websrvmng.exe --change-ip-address --old-ip-address=198.51.100.10 --new-ip-address=198.51.100.20",
					"ftpmng.exe --change-ip-address --old-ip-address=198.51.100.10 --new-ip-address=198.51.100.20", "mailmng.exe --assign-ports-to-ip --ip=198.51.100.20" })
					Assert.Contains(call + "\n", log);
			}
			finally
			{
				Delete(id);
			}
		}

		/// <summary>
		/// A zone without a name makes dnsmng fail: the database rows, the adapter and the zones
		/// done are put back, and the web site is never told.
		/// </summary>
		[Fact]
		public void AFailingEntryRollsBackTheEntriesDone()
		{
			int id = new Random().Next(100000, 900000);
			int logged = ToolsLog.Length;
			try
			{
				// The exception from Apply passes up through MapAndApply, and its message must
				// name the missing zone.
				Assert.Contains("no zone name", Assert.ThrowsAny<Exception>(() => MapAndApply(id, "")).Message);
				Assert.Equal("198.51.100.10 24 lo", Row("SELECT ip_address, mask, iface FROM ip_addresses WHERE id='?'", id));
				// Both the address row and the failed zone's record, id + 1, must hold the old
				// address again.
				Assert.Equal("198.51.100.10 198.51.100.10 www.", Row("SELECT val, displayVal, host FROM dns_recs WHERE id='?'", id + 1));
				string log = ToolsLog.Substring(logged);
				Assert.Contains("ifmng.exe --add lo 198.51.100.20 255.255.255.0\n", log);
				// The address that was added to lo must also be removed again.
				Assert.Contains("ifmng.exe --del 198.51.100.20\n", log);
				Assert.DoesNotContain("websrvmng.exe", log);
			}
			finally
			{
				Delete(id);
			}
		}
	}
}
