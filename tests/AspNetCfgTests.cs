/*
 * Builds a machine for each test in a temporary folder and runs aspnetcfg as a process with a
 * registry folder of its own; Dispose deletes both folders. Commands work at machine level with
 * --machine, at site level through Site, which adds the domain and the current user, and at folder
 * level with --web-path. Xml requires exit code 0 before parsing, and Param and MapValue find
 * values by XPath and give null for what is absent, so tests can assert both inherited values and
 * missing ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// aspnetcfg over a machine of its own: a registry whose InstallRoot and SystemRoot point at the
	/// test's folder, holding the framework folders (v2.0.50727, v4.0.30319, made from
	/// 029_ASPNETConfigure/Framework as stubs/setup makes them) and IIS's applicationHost.config
	/// with the site example.test (ASP.NET 4.0, a pool's default) and static.test (no ASP.NET).
	/// </summary>
	public class AspNetCfgTests : IDisposable
	{
		readonly string dir = Programs.TempDir();
		readonly string registry;
		readonly string site;
		readonly string webConfig;
		readonly string applicationHost;
		static readonly string User = Environment.UserName;

		public AspNetCfgTests()
		{
			// InstallRoot points here; the version folders below it are the framework versions the
			// program reports.
			string framework = Path.Combine(dir, "windows", "Microsoft.NET", "Framework");
			foreach (string version in new[] { "v2.0.50727", "v4.0.30319" })
			{
				string config = Path.Combine(framework, version, "CONFIG");
				Directory.CreateDirectory(config);
				// Each CONFIG file is copied twice, as itself and with .default appended; removing
				// machine.config.default later makes a site read fail with result code 1.
				foreach (string file in Directory.GetFiles(Path.Combine(Programs.Bin, "..", "029_ASPNETConfigure", "Framework", "CONFIG")))
				{
					File.Copy(file, Path.Combine(config, Path.GetFileName(file)));
					File.Copy(file, Path.Combine(config, Path.GetFileName(file) + ".default"));
				}
			}
			// The 4.0 framework's web.config, where machine-level settings for 4.0 are written.
			webConfig = Path.Combine(framework, "v4.0.30319", "CONFIG", "web.config");
			site = Path.Combine(dir, "www");
			// www is the root of example.test, with shop below it for --web-path; app is the
			// folder of the /App application.
			Directory.CreateDirectory(Path.Combine(site, "shop"));
			Directory.CreateDirectory(Path.Combine(dir, "static"));
			Directory.CreateDirectory(Path.Combine(dir, "app"));
			string inetsrv = Path.Combine(dir, "windows", "System32", "inetsrv", "config");
			Directory.CreateDirectory(inetsrv);
			applicationHost = Path.Combine(inetsrv, "applicationHost.config");
			// Interpolated so the physical paths point into this test's folder; the static.test
			// pool has an empty managedRuntimeVersion.
			File.WriteAllText(applicationHost, $@"<configuration><system.applicationHost>
	<applicationPools>
		<add name=""example.test"" enable32BitAppOnWin64=""true"" />
		<add name=""static.test"" managedRuntimeVersion="""" />
	</applicationPools>
	<sites>
		<site name=""example.test"" id=""1""><application path=""/"" applicationPool=""example.test""><virtualDirectory path=""/"" physicalPath=""{site}"" /></application><application path=""/App"" applicationPool=""example.test""><virtualDirectory path=""/"" physicalPath=""{dir}/app"" /></application></site>
		<site name=""static.test"" id=""2""><application path=""/"" applicationPool=""static.test""><virtualDirectory path=""/"" physicalPath=""{dir}/static"" /></application></site>
	</sites>
</system.applicationHost></configuration>");

			// An empty registry folder; Value then adds InstallRoot and SystemRoot.
			registry = Programs.Registry();
			Value(@"software\microsoft\.netframework", "InstallRoot", framework + "/");
			Value(@"software\microsoft\windows nt\currentversion", "SystemRoot", Path.Combine(dir, "windows"));
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
			Directory.Delete(registry, true);
		}

		void Value(string key, string name, string value)
		{
			// Backslashes in the key become folder separators; each call writes the key's whole
			// values.xml, so a key holds one value.
			string path = Path.Combine(registry, "LocalMachine", key.Replace('\\', '/'));
			Directory.CreateDirectory(path);
			File.WriteAllText(Path.Combine(path, "values.xml"), $"<values><value name=\"{name}\" type=\"string\">{value}</value></values>");
		}

		(int exitCode, string output) Cfg(params string[] args)
		{
			return Programs.Run("aspnetcfg", registry, args);
		}

		(int exitCode, string output) Site(string command, params string[] args)
		{
			return Cfg(new[] { command, "--domain-name=example.test", "--user=" + User }.Concat(args).ToArray());
		}

		static XmlDocument Xml((int exitCode, string output) run)
		{
			// The output is the message, so a failing run shows what the program printed.
			Assert.True(run.exitCode == 0, run.output);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(run.output);
			return doc;
		}

		static string Param(XmlDocument doc, string name, string attribute = "value")
		{
			// The first param of that name anywhere in the output; null when the param or its
			// attribute is missing.
			return doc.SelectSingleNode($"//param[@name='{name}']/@{attribute}")?.Value;
		}

		static string MapValue(XmlDocument doc, string param, string name)
		{
			return doc.SelectSingleNode($"//param[@name='{param}']/mapValue[@name='{name}']/@value")?.Value;
		}

		/// <summary>
		/// The LocalSqlServer string of the copied framework files, inherited at every level until
		/// one sets its own.
		/// </summary>
		const string LocalSqlServer = @"data source=.\SQLEXPRESS;Integrated Security=SSPI;AttachDBFilename=|DataDirectory|aspnetdb.mdf;User Instance=true";

		[Fact]
		public void MachineParamsAreTheFrameworksSettings()
		{
			// --version=4.5 is answered with the 4.0 settings, and the versions listed are the two
			// framework folders.
			XmlDocument doc = Xml(Cfg("--get-params", "--machine", "--version=4.5"));

			Assert.Equal("4.0", Param(doc, "version"));
			Assert.Equal(new[] { "2.0", "4.0" }, doc.SelectNodes("//param[@name='version']/enumValue/@value").Cast<XmlNode>().Select(v => v.Value));
			Assert.Equal(LocalSqlServer, MapValue(doc, "conn_strings", "LocalSqlServer"));
			Assert.Equal("RemoteOnly", Param(doc, "custom_err_mode"));
			Assert.Equal("Full", Param(doc, "trust_level"));
			// At machine level nothing lies above, so server_value is absent.
			Assert.Null(Param(doc, "trust_level", "server_value"));
			Assert.Equal(new[] { "Full", "High", "Medium", "Low", "Minimal" }, doc.SelectNodes("//param[@name='trust_level']/enumValue/@value").Cast<XmlNode>().Select(v => v.Value));
			Assert.Equal("true", Param(doc, "trust_level_allow_override"));
			Assert.Equal("20", Param(doc, "sess_timeout"));
		}

		/// <summary>
		/// As the dump agent (041) starts it: PRODUCT_ROOT_D\admin\bin\aspnetcfg, through ixvarel's
		/// ExecUtils, on this checkout's machine (stubs/setup).
		/// </summary>
		[Fact]
		public void DumpAgentStartsItFromThePanelsBinFolder()
		{
			// Read from this machine's own registry, not from the test's folder.
			string root = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Zalnotor\PSA Config\Config", "PRODUCT_ROOT_D", null);
			// execExtUtil takes the command line as one string; --version=4.0.30319 selects the
			// 4.0 framework.
			ixvarel.ExecUtils.ExecResult result = ixvarel.ExecUtils.execExtUtil(Path.Combine(root, @"admin\bin\aspnetcfg"), "--get-params --machine --version=4.0.30319", null, null);

			Assert.True(result.ExitCode == 0, result.OutputString);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(result.OutputString);
			Assert.Equal("4.0", Param(doc, "version"));
		}

		[Fact]
		public void SiteParamsShowTheSiteOverTheServer()
		{
			// The site's own web.config sets trust Medium and debug; the 500 error is added at
			// machine level, the 404 at the site.
			File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><system.web><trust level=\"Medium\" /><compilation debug=\"true\" /></system.web></configuration>");
			Assert.Equal(0, Cfg("--add-custom-error", "--status=500", "--redirect=/error.html", "--machine", "--version=4.0").exitCode);
			Assert.Equal(0, Site("--add-custom-error", "--status=404", "--redirect=/missing.html").exitCode);

			XmlDocument doc = Xml(Site("--get-params"));

			Assert.Equal("4.0", Param(doc, "version"));
			Assert.Equal("Medium", Param(doc, "trust_level"));
			Assert.Equal("Full", Param(doc, "trust_level", "server_value"));
			// trust_level_allow_override is only reported at machine level.
			Assert.Null(Param(doc, "trust_level_allow_override"));
			Assert.Equal("true", Param(doc, "debug_mode"));
			Assert.Equal(LocalSqlServer, MapValue(doc, "conn_strings", "LocalSqlServer"));
			XmlNodeList errors = doc.SelectNodes("//param[@name='custom_errors']/mapValue");
			Assert.Equal(2, errors.Count);
			// The inherited 500 error reports can_delete false at the site, while the site's own
			// 404 has no can_delete, which GetAttribute returns as empty.
			Assert.Equal("500 /error.html false", string.Join(" ", ((XmlElement)errors[0]).GetAttribute("name"), ((XmlElement)errors[0]).GetAttribute("value"), ((XmlElement)errors[0]).GetAttribute("can_delete")));
			Assert.Equal("404 /missing.html ", string.Join(" ", ((XmlElement)errors[1]).GetAttribute("name"), ((XmlElement)errors[1]).GetAttribute("value"), ((XmlElement)errors[1]).GetAttribute("can_delete")));

			Assert.Equal(0, Site("--del-custom-error", "--status=404").exitCode);
			Assert.Equal(0, Site("--trust-level=Full").exitCode);
			// Once the 404 is deleted, no customErrors element stays in the site's file.
			Assert.DoesNotContain("customErrors", File.ReadAllText(Path.Combine(site, "web.config")));
			// Allow-override cannot be set at site level: exit code 1.
			Assert.Equal(1, Site("--trust-level-allow-override=false").exitCode);
		}

		[Fact]
		public void ConnectionStringIsSetReadBackAndResetToTheInheritedValue()
		{
			// LocalSqlServer overrides an inherited string, while Orders is new to the site.
			Assert.Equal(0, Site("--set-connection-string", "--name=LocalSqlServer", "--value=Server=db;Database=shop").exitCode);
			Assert.Equal(0, Site("--set-connection-string", "--name=Orders", "--value=Server=db;Database=orders").exitCode);
			XmlDocument doc = Xml(Site("--get-params"));
			Assert.Equal("Server=db;Database=shop", MapValue(doc, "conn_strings", "LocalSqlServer"));
			Assert.Equal("Server=db;Database=orders", MapValue(doc, "conn_strings", "Orders"));
			// The machine level keeps its own value.
			Assert.Equal(LocalSqlServer, MapValue(Xml(Cfg("--get-params", "--machine")), "conn_strings", "LocalSqlServer"));

			// Reset drops the site's override so the inherited value returns; delete removes a
			// string the site added.
			Assert.Equal(0, Site("--reset-connection-string", "--name=LocalSqlServer").exitCode);
			Assert.Equal(0, Site("--del-connection-string", "--name=Orders").exitCode);

			doc = Xml(Site("--get-params"));
			Assert.Equal(LocalSqlServer, MapValue(doc, "conn_strings", "LocalSqlServer"));
			Assert.Null(MapValue(doc, "conn_strings", "Orders"));
			// With both gone the site's web.config keeps no connectionStrings element.
			Assert.DoesNotContain("connectionStrings", File.ReadAllText(Path.Combine(site, "web.config")));
		}

		[Fact]
		public void SettersWriteTheirLevelAndResetDefaultDropsIt()
		{
			// All setters go in one run at machine level.
			Assert.Equal(0, Cfg("--debug-mode=true", "--custom-error-mode=On", "--default-language=c#", "--temp-directory=/tmp/aspnet",
				"--request-encoding=iso-8859-1", "--response-encoding=utf-16", "--file-encoding=utf-8", "--culture=de-DE", "--ui-culture=fr-FR",
				"--auth-mode=Forms", "--session-timeout=45", "--trust-level=High", "--trust-level-allow-override=false", "--machine").exitCode);

			XmlDocument doc = Xml(Cfg("--get-params", "--machine"));
			Assert.Equal("true On c# /tmp/aspnet iso-8859-1 utf-16 utf-8 de-DE fr-FR Forms 45 High false", string.Join(" ",
				new[] { "debug_mode", "custom_err_mode", "def_language", "temp_directory", "req_enc", "res_enc", "file_enc", "culture", "ui_culture",
					"auth_mode", "sess_timeout", "trust_level", "trust_level_allow_override" }.Select(name => Param(doc, name))));
			XmlDocument file = new XmlDocument();
			file.Load(webConfig);
			// trust-level-allow-override=false puts trust inside a location element with
			// allowOverride='false' in the 4.0 web.config.
			Assert.Equal("High", file.SelectSingleNode("/configuration/location[@allowOverride='false']/system.web/trust/@level").Value);
			// A site sees the machine's trust level as its server_value.
			Assert.Equal("High", Param(Xml(Site("--get-params")), "trust_level", "server_value"));

			// --reset-default restores the settings of the copied default files.
			Assert.Equal(0, Cfg("--reset-default", "--machine").exitCode);
			doc = Xml(Cfg("--get-params", "--machine"));
			Assert.Equal("false RemoteOnly vb utf-8 Full true 20", string.Join(" ",
				new[] { "debug_mode", "custom_err_mode", "def_language", "req_enc", "trust_level", "trust_level_allow_override", "sess_timeout" }.Select(name => Param(doc, name))));

			// An unknown option exits with 1.
			Assert.Equal(1, Cfg("--no-such-setting=1", "--machine").exitCode);
		}

		/// <summary>
		/// --web-path: each folder is a level of its own, below the site's root or an application's folder.
		/// </summary>
		[Fact]
		public void WebPathFoldersAreLevelsBelowTheSite()
		{
			// Set at the site root and inherited by /shop below it.
			Assert.Equal(0, Site("--session-timeout=30").exitCode);
			Assert.Equal(0, Site("--debug-mode=true", "--web-path=/shop").exitCode);

			XmlDocument doc = Xml(Site("--get-params", "--web-path=/shop"));
			Assert.Equal("30", Param(doc, "sess_timeout"));
			Assert.Equal("true", Param(doc, "debug_mode"));
			// debug set at /shop stays there: the root still reads false.
			Assert.Equal("false", Param(Xml(Site("--get-params")), "debug_mode"));
			Assert.Contains("debug=\"true\"", File.ReadAllText(Path.Combine(site, "shop", "web.config")));
			// An application's folder, whatever the case of its web path.
			Assert.Equal(0, Site("--debug-mode=true", "--web-path=/APP").exitCode);
			Assert.Contains("debug=\"true\"", File.ReadAllText(Path.Combine(dir, "app", "web.config")));
		}

		[Fact]
		public void SetVersionChangesTheSitesPool()
		{
			// A pool set to 3.5 is read back as 2.0.
			Assert.Equal(0, Site("--set-version=3.5").exitCode);
			Assert.Equal("2.0", Param(Xml(Site("--get-version")), "version"));

			// static.test runs no ASP.NET yet: its version cannot be read, and is set all the same.
			Assert.Equal(1, Cfg("--get-version", "--domain-name=static.test", "--user=" + User).exitCode);
			Assert.Equal(0, Cfg("--set-version=4.0", "--domain-name=static.test", "--user=" + User).exitCode);
			Assert.Equal("4.0", Param(Xml(Cfg("--get-version", "--domain-name=static.test", "--user=" + User)), "version"));
		}

		[Fact]
		public void BrokenConfigGivesTheErrorXml()
		{
			// Unclosed XML. Errors come as XML with exit code 0: result code 2 with the domain for
			// the site's own file, 3 with example.test/ for a folder level below it.
			File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><system.web>");
			var run = Site("--get-params");
			Assert.Equal((0, "<error><resultCode>2</resultCode><info>example.test</info></error>"), (run.exitCode, run.output.Trim()));
			run = Site("--get-params", "--web-path=shop");
			Assert.Equal((0, "<error><resultCode>3</resultCode><info>example.test/</info></error>"), (run.exitCode, run.output.Trim()));

			// --reset-default deletes a broken file of the deepest level.
			Assert.Equal(0, Site("--reset-default").exitCode);
			Assert.False(File.Exists(Path.Combine(site, "web.config")));

			// A second root element breaks the machine web.config: result code 4.
			File.AppendAllText(webConfig, "<broken/>");
			Assert.StartsWith("<error><resultCode>4</resultCode>", Cfg("--get-params", "--machine").output);
			// Replace gives the path of machine.config.default beside web.config.
			File.Delete(webConfig.Replace("web.config", "machine.config.default"));
			Assert.StartsWith("<error><resultCode>1</resultCode>", Site("--get-params").output);
		}

		[Fact]
		public void CheckOnlyChangesNothing()
		{
			// The file list and the concatenated contents before the checks, compared after them.
			string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
			string before = string.Concat(files.Select(File.ReadAllText));

			// --check-only prints whether the change would be valid: a session timeout of 0, an
			// unknown encoding and version 1.1, which no framework folder has, are not.
			Assert.Equal((0, "false"), Trimmed(Cfg("--session-timeout=0", "--machine", "--check-only")));
			Assert.Equal((0, "false"), Trimmed(Site("--request-encoding=no-such-encoding", "--check-only")));
			Assert.Equal((0, "true"), Trimmed(Site("--session-timeout=30", "--response-encoding=utf-8", "--debug-mode=true", "--check-only")));
			Assert.Equal((0, "false"), Trimmed(Site("--set-version=1.1", "--check-only")));
			Assert.Equal((0, "true"), Trimmed(Cfg("--set-version=2.0", "--domain-name=static.test", "--user=" + User, "--check-only")));

			Assert.Equal(files, Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
			Assert.Equal(before, string.Concat(files.Select(File.ReadAllText)));
		}

		static (int, string) Trimmed((int exitCode, string output) run)
		{
			// Trim drops the line break after the answer.
			return (run.exitCode, run.output.Trim());
		}
	}
}
