/*
 * Checks the checkdns program's report of a domain's DNS records against the addresses the panel's
 * database lists for that domain. Each test seeds rows through the panel's database connection and
 * runs checkdns as a separate process with the domain and a name server address. It then compares
 * the exit code and output, and removes the rows in a finally block. Findings such as a wrong A
 * record or a missing MX record are printed with an Error or Warning prefix while the exit code
 * stays 0; failed lookups end with 255.
 */
using System;
using System.IO;
using Microsoft.Win32;
using PsaFactory;
using Xunit;

namespace Tests
{
	/// <summary>
	/// checkdns against the name server that stubs/setup starts on 127.0.0.1 (the zone example.test
	/// of stubs/dns, plus the hosts files a test puts in its hosts folder), with the domain's rows
	/// seeded in the panel's database by each test and deleted after it.
	/// </summary>
	public class CheckDnsTests
	{
		/// <summary>
		/// This is the panel's database connection; execute puts each extra argument where a quoted
		/// '?' stands.
		/// </summary>
		static IPSADatabase Db => Psafactory.psa.db;

		/// <summary>The domain with hosting and a web service on the given IP addresses.</summary>
		static void Seed(string domain, params string[] ips)
		{
			Db.execute("INSERT INTO domains (name, htype) VALUES ('?', 'vrt_hst')", domain);
			// This inserts an empty collection row, whose generated id the next statement takes
			// through LAST_INSERT_ID, so no insert may run between the two.
			Db.execute("INSERT INTO IpCollections () VALUES ()");
			Db.execute("INSERT INTO domainservices (dom_id, type, ipCollectionId) SELECT id, 'web', LAST_INSERT_ID() FROM domains WHERE name = '?'", domain);
			foreach (string ip in ips)
			{
				// Likewise, each address row is linked at once, while LAST_INSERT_ID still holds
				// its id.
				Db.execute("INSERT INTO ip_addresses (ip_address) VALUES ('?')", ip);
				Db.execute("INSERT INTO IpAddressesCollections SELECT ds.ipCollectionId, LAST_INSERT_ID() FROM domainservices ds JOIN domains d ON d.id = ds.dom_id WHERE d.name = '?'", domain);
			}
		}

		static void Unseed(string domain)
		{
			// Links and addresses are deleted first, while the service row that joins them to the
			// domain still exists; the second statement then deletes the collection, the service
			// and the domain.
			Db.execute("DELETE ipac, ip FROM domains d JOIN domainservices ds ON ds.dom_id = d.id JOIN IpAddressesCollections ipac ON ipac.ipCollectionId = ds.ipCollectionId " +
				"JOIN ip_addresses ip ON ip.id = ipac.ipAddressId WHERE d.name = '?'", domain);
			Db.execute("DELETE ipc, ds, d FROM domains d JOIN domainservices ds ON ds.dom_id = d.id JOIN IpCollections ipc ON ipc.id = ds.ipCollectionId WHERE d.name = '?'", domain);
		}

		static (int exitCode, string output) CheckDns(params string[] args) => Programs.Run("checkdns", null, args);

		[Fact]
		public void MatchingZoneIsReportedOk()
		{
			Seed("example.test", "127.0.0.1");
			try
			{
				var (code, output) = CheckDns("example.test", "127.0.0.1");
				Assert.Equal(0, code);
				// With the panel's address matching the zone, every A record is ok. The MX
				// target's own A record is checked right after the MX line.
				Assert.Equal("A record example.test -> 127.0.0.1: ok\nMX record example.test -> mail.example.test (preference 10)\n" +
					"A record mail.example.test -> 127.0.0.1: ok\nA record www.example.test -> 127.0.0.1: ok\n", output);
			}
			finally
			{
				Unseed("example.test");
			}
		}

		[Fact]
		public void ARecordOtherThanThePanelsIPIsAnError()
		{
			// Before seeding, the panel lists no address, shown as empty parentheses; the mismatch
			// still exits with 0.
			var (code, output) = CheckDns("example.test", "127.0.0.1");
			Assert.Equal(0, code);
			Assert.Contains("*** Error     : A record example.test -> 127.0.0.1 is not an IP address of the domain in the panel ()", output);

			Seed("example.test", "127.0.0.2");
			try
			{
				(code, output) = CheckDns("example.test", "127.0.0.1");
				Assert.Equal(0, code);
				Assert.Contains("*** Error     : A record www.example.test -> 127.0.0.1 is not an IP address of the domain in the panel (127.0.0.2)", output);
				Assert.Contains("*** Warning   : www.example.test has no A record for the panel's IP address 127.0.0.2", output);
			}
			finally
			{
				Unseed("example.test");
			}
		}

		[Fact]
		public void NoMXRecordIsAWarning()
		{
			// A random name keeps its hosts file and rows apart from any other run; example.test
			// has an MX record and cannot serve for this case.
			string domain = "nomx-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".test";
			string hosts;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Stand-ins\DNS"))
				hosts = Path.Combine((string)key.GetValue("HostsFolder"), domain);
			// One hosts line gives A records for the domain and its www name, and no MX record.
			File.WriteAllText(hosts, "127.0.0.1 " + domain + " www." + domain + "\n");
			Seed(domain, "127.0.0.1");
			try
			{
				var (code, output) = CheckDns(domain, "127.0.0.1");
				Assert.Equal(0, code);
				// Without an MX record no mail host is checked, and the warning sits between the
				// two A record lines.
				Assert.Equal("A record " + domain + " -> 127.0.0.1: ok\n*** Warning   : " + domain + " has no MX record\nA record www." + domain + " -> 127.0.0.1: ok\n", output);
			}
			finally
			{
				Unseed(domain);
				File.Delete(hosts);
			}
		}

		[Fact]
		public void UnknownNameAndSilentServerAreToldApart()
		{
			// A name the server does not know gives a warning but still ends with 255.
			var (code, output) = CheckDns("unknown-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".test", "127.0.0.1");
			Assert.Equal(255, code);
			Assert.StartsWith("*** Warning   : ", output);
			Assert.Contains("Non-Existent Domain", output);

			// Nothing listens on this loopback address.
			(code, output) = CheckDns("example.test", "127.0.0.2");
			Assert.Equal(255, code);
			Assert.StartsWith("*** Error     : name server 127.0.0.2 does not respond.", output);
		}

		[Fact]
		public void WrongArgumentCountPrintsUsageOnly()
		{
			// With one or three arguments, checkdns exits with 0 and prints only a tab and two
			// line breaks.
			Assert.Equal((0, "\t\n\n"), CheckDns("example.test"));
			Assert.Equal((0, "\t\n\n"), CheckDns("example.test", "127.0.0.1", "extra"));
		}
	}
}
