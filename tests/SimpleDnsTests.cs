/*
 * Tests the SimpleDnsMng tool and the Helper class against a local DNS server whose port and
 * password are read from the registry. Each test creates a zone with a random name and reads it
 * back through a fresh Connection to see what the server holds after each Commit. The second test
 * reuses one Helper across several commit cycles: record edits, a zone deleted and recreated, and
 * a zone deleted after a record edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JHSoftware.SimpleDNSPlus;
using Microsoft.Win32;
using SimpleProvHelper;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SimpleDnsMng and SimpleProvHelper against the DNS server's stand-in, whose port and password
	/// stubs/setup writes; each test works on a zone of its own.
	/// </summary>
	public class SimpleDnsTests
	{
		/// <summary>
		/// Both values are read once, when the class is first used. Port stays a string for the
		/// command line and for Helper, and is parsed only for Connection.
		/// </summary>
		static readonly string Port = Setting("Port"), Password = Setting("Password");
		/// <summary>
		/// Each access opens a new Connection.
		/// </summary>
		static Connection Stored => new Connection("127.0.0.1", int.Parse(Port), Password);

		static string Setting(string name)
		{
			using (RegistryKey server = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JHSoftware\SimpleDNSPlus"))
				return server.GetValue(name).ToString();
		}

		/// <summary>
		/// Twelve hex digits of a GUID give each test a zone of its own.
		/// </summary>
		static string NewZone() => "z" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".test";

		[Fact]
		public void CheckConnectionPassesWithTheServersPasswordOnly()
		{
			var (code, output) = Programs.Run("SimpleDnsMng", null, "--check-connection", "--ip=127.0.0.1", "--port=" + Port, "--password=" + Password);
			Assert.Equal(0, code);
			(code, output) = Programs.Run("SimpleDnsMng", null, "--check-connection", "--ip=127.0.0.1", "--port=" + Port, "--password=wrong");
			Assert.Equal(1, code);
			Assert.Contains("invalid password", output);
		}

		/// <summary>A new zone with an SOA, an A record and a 600-character TXT value, committed.</summary>
		static Helper CreateZone(string zone)
		{
			var helper = new Helper("127.0.0.1", Password, Port, start => false);
			helper.CreateZone(zone, Hosting.Primary, null, new[] { "127.0.0.2", "127.0.0.3" }, null);
			helper.CreateRecord(zone, new DNSRec("@", "SOA", 3600, new[] { "ns1." + zone, "hostmaster." + zone }));
			helper.CreateRecord(zone, new DNSRec("www." + zone, "A", 600, new[] { "127.0.0.1" }));
			// A TTL of -1 and a 600-character value; the server stores the value as strings of
			// 255, 255 and 90 characters.
			helper.CreateRecord(zone, new DNSRec("_spf." + zone, "TXT", -1, new[] { new string('x', 600) }));
			helper.Commit();
			return helper;
		}

		[Fact]
		public void EditsThenCommitLeaveTheRecordsInTheZone()
		{
			string zone = NewZone();
			CreateZone(zone);
			try
			{
				DNSZone stored = Stored.GetZone(zone);
				// The two transfer addresses given to CreateZone come back space-separated.
				Assert.Equal("127.0.0.2 127.0.0.3", stored.AllowZoneTransfer);
				Assert.Equal(new[] { "ns1." + zone, "hostmaster." + zone }, stored.Records[0].DataFields.Take(2));
				Assert.Equal(new[] { "SOA", "A", "TXT" }, stored.Records.Select(r => r.Type));
				Assert.Equal(600, stored.Records[1].TTL);
				Assert.Equal(new[] { 255, 255, 90 }, stored.Records[2].DataFields.Select(d => d.Length));
			}
			finally
			{
				// The zone is removed directly on the server, even when an assertion fails.
				Stored.RemoveZone(zone);
			}
		}

		[Fact]
		public void EditsAfterACommitReachTheZone()
		{
			string zone = NewZone();
			Helper helper = CreateZone(zone);
			// The key "TTL" and field index 0 choose what changes: the TTL becomes 300 and the
			// first data field becomes 127.0.0.9.
			helper.ModifyRecord(zone, "www." + zone, "A", new Dictionary<object, object> { { "TTL", 300 }, { 0, "127.0.0.9" } });
			helper.DeleteRecord(zone, "_spf." + zone, "TXT");
			helper.CreateRecord(zone, new DNSRec("mail." + zone, "A", 600, new[] { "127.0.0.1" }));
			helper.Commit();

			DNSRecord[] records = Stored.GetZone(zone).Records.ToArray();
			Assert.Equal(new[] { "SOA", "A", "A" }, records.Select(r => r.Type));
			Assert.Equal(new[] { "127.0.0.9" }, records[1].DataFields);
			Assert.Equal(300, records[1].TTL);
			Assert.Equal("mail." + zone, records[2].Name);

			// Deleted and created again in one cycle: the new zone replaces the old one.
			helper.DeleteZone(zone);
			helper.CreateZone(zone, Hosting.Primary, null, null, null);
			helper.CreateRecord(zone, new DNSRec("@", "SOA", 3600, new[] { "ns2." + zone, "hostmaster." + zone }));
			helper.Commit();
			// Only the recreated zone's SOA remains, and its first field is ns2.
			Assert.Equal(new[] { "SOA" }, Stored.GetZone(zone).Records.Select(r => r.Type));
			Assert.Equal("ns2." + zone, Stored.GetZone(zone).Records[0].DataFields[0]);

			// A zone deleted after an edit of its records in the same cycle is deleted.
			helper.CreateRecord(zone, new DNSRec("www." + zone, "A", 600, new[] { "127.0.0.1" }));
			helper.DeleteZone(zone);
			helper.Commit();
			Assert.Null(Stored.GetZone(zone));
		}
	}
}
