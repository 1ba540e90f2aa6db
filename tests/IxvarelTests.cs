/*
 * Writes a mail dump with Zipper and reads it back; runs a script through ixvarel's ExecUtils and
 * checks its exit code and output; and logs one entry per level through FileLogWriter at verbose
 * level 1. Zipper is opened for writing with false and for reading with true.
 */
using System.IO;
using System.Text;
using ixvarel;
using ixvarel.Logger;
using Xunit;

namespace Tests
{
	public class IxvarelTests
	{
		/// <summary>
		/// A mail dump as 019 writes and reads it: the description file, a message body added
		/// from a file and one added as text, under folders.
		/// </summary>
		[Fact]
		public void ZipperRoundTrip()
		{
			string dir = Programs.TempDir();
			string body = Path.Combine(dir, "body.eml");
			// CR LF, NUL and 0xFF are not valid UTF-8 text, so only an exact byte copy passes the
			// comparison below.
			File.WriteAllBytes(body, new byte[] { 0x53, 0xFC, 0x0D, 0x0A, 0x00, 0xFF });
			string dump = Path.Combine(dir, "dump.zip");

			var writer = new Zipper(dump, false);
			writer.AddStringToZip("MailMigrator.xml", "<Accounts><Account Name=\"a\"/></Accounts>");
			writer.AddFileToZip("a/INBOX/1.eml", body);
			writer.AddStringToZip("a/Sent/2.eml", "Subject: grüße\r\n");
			writer.Close();

			var reader = new Zipper(dump, true);
			// The entry was written as MailMigrator.xml, so this lookup in lower case finds it
			// regardless of case.
			Assert.True(reader.locateFile("mailmigrator.xml"));
			Assert.Equal("a", reader.readXml("MailMigrator.xml").DocumentElement.FirstChild.Attributes["Name"].Value);
			reader.ExtractToFile("a/INBOX/1.eml", Path.Combine(dir, "out.eml"));
			Assert.Equal(File.ReadAllBytes(body), File.ReadAllBytes(Path.Combine(dir, "out.eml")));
			using (var text = new StreamReader(reader.GetFileStream("a/Sent/2.eml"), Encoding.UTF8))
				Assert.Equal("Subject: grüße\r\n", text.ReadToEnd());
			// An entry that is not in the archive yields null rather than an exception.
			Assert.Null(reader.GetFileStream("a/Sent/3.eml"));
			reader.Close();
		}

		[Fact]
		public void ToolOutputAndExitCodeComeBack()
		{
			string tool = Path.Combine(Programs.TempDir(), "mailmng");
			File.WriteAllText(tool, "#!/bin/sh\necho \"$1\"\nexit 2\n");
			System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();

			// The escaped argument reaches the script as a single $1, which echo prints followed
			// by a newline.
			ExecUtils.ExecResult result = ExecUtils.execExtUtil(tool, ExecUtils.escapeCmdArgument("--get product"));
			Assert.Equal((2, "--get product\n"), (result.ExitCode, result.OutputString));
		}

		/// <summary>
		/// The dump agent's verbose level: 0 errors, 1 warnings, 2 info, 3 debug, 4 trace.
		/// </summary>
		[Fact]
		public void FileLogWriterKeepsTheEntriesUpToItsVerboseLevel()
		{
			string log = Path.Combine(Programs.TempDir(), "psadump.log");
			// Level 1 keeps Warning and Error and drops Info, Debug and Trace, so the log holds
			// two lines, each written as "Level: message".
			var writer = new FileLogWriter("file", log, 1);
			foreach (LogLevel level in new[] { LogLevel.Trace, LogLevel.Debug, LogLevel.Info, LogLevel.Warning, LogLevel.Error })
				writer.WriteLog(level, level + " entry", null);

			string text = File.ReadAllText(log);
			Assert.Contains("Warning: Warning entry", text);
			Assert.Contains("Error: Error entry", text);
			Assert.Equal(2, File.ReadAllLines(log).Length);
		}
	}
}
