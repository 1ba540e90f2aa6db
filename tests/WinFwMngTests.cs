/*
 * Runs winfwmng once per XML command and checks its XML output, so the tests show that firewall
 * state carries over between separate processes through the state file. The constructor points
 * NETFW_STATE at a new file in a temporary folder, and each child run inherits it. Run wraps the
 * command in a command element and asserts the exit code, which is 0 unless a test gives another.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>
	/// winfwmng as a user runs it, one XML command a run, on the firewall stand-in; each test has
	/// a firewall state file of its own (NETFW_STATE, inherited by the runs).
	/// </summary>
	public class WinFwMngTests
	{
		public WinFwMngTests()
		{
			// xUnit builds a new instance for every test, so each test starts with a new state
			// file.
			Environment.SetEnvironmentVariable("NETFW_STATE", Path.Combine(Programs.TempDir(), "firewall.xml"));
		}

		static string Run(string command, int exitCode = 0)
		{
			// null means no registry folder is passed to winfwmng.
			var (code, output) = Programs.Run("winfwmng", null, "<command>" + command + "</command>");
			Assert.True(exitCode == code, output);
			return output;
		}

		const string SetWeb = "<set><portopening/><name value=\"web\"/><port value=\"8080\"/><remote-addresses value=\"10.0.0.1,10.1.0.0/16\"/></set>";
		const string ShowAll = "<show><portopenings/></show>";

		[Fact]
		public void PortOpeningSetIsShownByTheNextRun()
		{
			// The reply identifies the new opening by an id equal to the name it was given.
			Assert.Contains("<portopening id=\"web\" />", Run(SetWeb));

			string shown = Run("<show><portopenings/><id value=\"web\"/></show>");
			// Fields left unset come back with defaults: an empty description, enabled, allow, TCP
			// and all three profiles.
			Assert.Contains("name=\"web\" description=\"\" mode=\"enable\" action=\"allow\" protocol=\"TCP\" port=\"8080\" remote-addresses=\"10.0.0.1,10.1.0.0/16\" profiles=\"domain,private,public\"", shown);
		}

		[Fact]
		public void PortOpeningEditedByIdIsReplacedNotDoubled()
		{
			Run(SetWeb);
			// Setting by id edits the existing opening: port, protocol and profiles are replaced,
			// the remote addresses are kept, and udp is shown as UDP.
			Run("<set><portopening/><id value=\"web\"/><port value=\"8081\"/><protocol type=\"udp\"/><profiles value=\"domain,public\"/></set>");

			string shown = Run(ShowAll);
			Assert.Single(Regex.Matches(shown, "<portopening "));
			Assert.Contains("protocol=\"UDP\" port=\"8081\" remote-addresses=\"10.0.0.1,10.1.0.0/16\" profiles=\"domain,public\"", shown);
		}

		[Fact]
		public void PortOpeningDeleted()
		{
			Run(SetWeb);
			Run("<set><portopening/><name value=\"mail\"/><port value=\"25\"/></set>");
			Run("<delete><portopening/><id value=\"web\"/></delete>");

			string shown = Run(ShowAll);
			Assert.DoesNotContain("\"web\"", shown);
			Assert.Contains("port=\"25\"", shown);
		}

		[Fact]
		public void BadPortIsRefusedAndTheRulesStay()
		{
			Run(SetWeb);

			// 70000 is above the largest port number, 65535, so the run exits 1 and the earlier
			// rule is left unchanged.
			string output = Run("<set><portopening/><name value=\"bad\"/><port value=\"70000\"/></set>", 1);
			Assert.Contains("The local ports list has invalid or illegal port number.", output);
			string shown = Run(ShowAll);
			Assert.Single(Regex.Matches(shown, "<portopening "));
			Assert.Contains("port=\"8080\"", shown);
		}

		[Fact]
		public void IcmpSettingSet()
		{
			// In a new state file, inbound echo requests start disabled.
			Assert.Contains("<icmpsetting type=\"AllowInboundEchoRequest\" mode=\"disable\" />", Run("<show><icmpsettings/><profile type=\"current\"/></show>"));

			// The lowercase ICMP type still matches AllowInboundEchoRequest.
			Run("<set><icmpsetting/><icmptype type=\"allowinboundechorequest\"/><mode value=\"enable\"/><profile type=\"current\"/></set>");

			string shown = Run("<show><icmpsettings/><profile type=\"current\"/></show>");
			Assert.Contains("<icmpsetting type=\"AllowInboundEchoRequest\" mode=\"enable\" />", shown);
			Assert.Contains("<icmpsetting type=\"AllowRedirect\" mode=\"disable\" />", shown);
		}

		[Fact]
		public void DefaultConfigReplacesTheRules()
		{
			Run(SetWeb);

			// The default config replaces all rules: web is gone, a Remote Desktop rule appears,
			// and inbound echo is enabled.
			Run("<set><default config=\"default\"/></set>");

			string shown = Run(ShowAll);
			Assert.DoesNotContain("\"web\"", shown);
			Assert.Contains("name=\"Remote Desktop\"", shown);
			Assert.Contains("<icmpsetting type=\"AllowInboundEchoRequest\" mode=\"enable\" />", Run("<show><icmpsettings/><profile type=\"current\"/></show>"));
			Assert.Contains("There is no configuration mode with nosuch name", Run("<set><default config=\"nosuch\"/></set>", 1));
		}

		[Fact]
		public void OpModeOfProfileAndOfInterface()
		{
			Run("<set><opmode/><mode value=\"disable\"/><profile type=\"current\"/></set>");
			Assert.Contains("<profile type=\"current\" firewall=\"disabled\" />", Run("<show><opmode/><profile type=\"current\"/></show>"));

			// Takes the first listed interface's guid and lowercases it, so the lookup must match
			// guids regardless of case.
			string guid = Regex.Match(Run("<show><interfaces/></show>"), "<interface name=\"[^\"]*\" guid=\"([^\"]+)\"").Groups[1].Value;
			string iface = "<interface guid=\"" + guid.ToLower() + "\"/>";
			Assert.Contains("firewall=\"enabled\"", Run("<show><interfaces/>" + iface + "</show>"));
			Run("<set><opmode/><mode value=\"disable\"/>" + iface + "</set>");
			Assert.Contains("firewall=\"disabled\"", Run("<show><interfaces/>" + iface + "</show>"));
		}
	}
}
