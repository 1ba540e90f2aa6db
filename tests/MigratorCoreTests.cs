/*
 * Tests three parts of the migrator core: a logger session that writes errors and warnings to an
 * XML file writer and passes registered exceptions to event handlers, a lookup of registry values
 * under a configuration subkey, and a translator that formats strings from the locale folder
 * beside the binaries. Each test undoes its changes to shared state in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class MigratorCoreTests
	{
		/// <summary>
		/// As the mail programs run a session: errors and warnings go to the writers as they are
		/// logged, and those registered reach the session's handlers when it is processed.
		/// </summary>
		[Fact]
		public void SessionSendsErrorsAndWarningsToWritersAndHandlers()
		{
			string xmlLog = Path.Combine(Programs.TempDir(), "logs", "PSAMail.tech.xml");
			// The writer is removed by type in finally, so log calls from later tests do not reach
			// this file.
			Logger.AddLogWriter(new TraceXmlFileLogWriter("XmlFileTrace", xmlLog));
			try
			{
				Logger.OpenSession();
				Logger.Error("cannot read", "details <1>");
				Logger.Warning("skipped");
				// Only the error and warning are expected in the XML file; the debug call must
				// leave no entry.
				Logger.Debug("not in the xml log");
				Logger.RegisterError(new MigratorException("first"));
				Logger.RegisterError(new MigratorException("second"));
				Logger.RegisterWarning(new MigratorException("third"));
				int errors = 0, warnings = 0;
				// Setting Canceled is expected to mark each exception as handled, so the
				// processing calls below do not throw.
				Logger.OnError += (sender, args) => { errors++; args.Canceled = true; };
				Logger.OnWarning += (sender, args) => { warnings++; args.Canceled = true; };
				Logger.ProcessRegisteredErrors();
				Logger.ProcessRegisteredWarnings();
				Logger.CloseSession();

				Assert.Equal((2, 1), (errors, warnings));
				// Each line of the file is parsed as its own XML element.
				var entries = File.ReadAllLines(xmlLog).Select(XElement.Parse).ToList();
				Assert.Equal(new[] { "Error", "Warning" }, entries.Select(e => (string)e.Attribute("level")));
				// The angle brackets survive the round trip, so the details must be escaped when
				// written.
				Assert.Equal("details <1>", (string)entries[0].Element("details"));

				// An error that no handler cancels is thrown back to the caller.
				Logger.OpenSession();
				Logger.RegisterError(new MigratorException("unhandled"));
				Assert.Equal("unhandled", Assert.Throws<MigratorException>(() => Logger.ProcessRegisteredErrors()).Message);
				Logger.CloseSession();
			}
			finally
			{
				Logger.RemoveLogWriter(typeof(TraceXmlFileLogWriter));
				// The registered lists are cleared even if an assertion fails, so other tests
				// start with none.
				Logger.ResetRegistredErrors();
				Logger.ResetRegistredWarnings();
			}
		}

		[Fact]
		public void MigratorConfigReadsValuesUnderThePanelKey()
		{
			// A new subkey name for each run keeps this test from reading values left behind by
			// another.
			string subKey = @"Packages\test" + Guid.NewGuid().ToString("N");
			string path = @"SOFTWARE\Zalnotor\PSA Config\Config\" + subKey;
			// The 32-bit registry view is used here, and the lookup is expected to read from that
			// view too.
			var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
			using (var key = hklm.CreateSubKey(path))
			{
				key.SetValue("", "imap4");
				key.SetValue("version", "1.2");
			}
			try
			{
				Assert.Equal("imap4", MigratorConfig.GetSubKeyValue(subKey, ""));
				Assert.Equal("1.2", MigratorConfig.GetSubKeyValue(subKey, "version"));
				// A missing value name and a missing subkey both give null rather than an
				// exception.
				Assert.Null(MigratorConfig.GetSubKeyValue(subKey, "missing"));
				Assert.Null(MigratorConfig.GetSubKeyValue(subKey + @"\missing", ""));
			}
			finally
			{
				hklm.DeleteSubKeyTree(path);
			}
		}

		[Fact]
		public void NewTranslatorFormatsTheShippedTexts()
		{
			var translator = new NewTranslator(Path.Combine(Programs.Bin, "locale"), "MailMigrator");
			Assert.Equal("Mail account a@b.test was restored with 3 errors", translator.Format("ERR_RESTORE_ACCOUNT_HAS_ERRORS", "a@b.test", 3));
			Assert.Equal("The operation was stopped by the user", translator.GetString("ERR_USER_BREAK"));
			Assert.Throws<MigratorException>(() => translator.GetString("NO_SUCH_KEY"));
		}
	}
}
