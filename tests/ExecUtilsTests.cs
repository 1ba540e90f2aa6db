using System.IO;
using psacommon;
using Xunit;

namespace Tests
{
	public class ExecUtilsTests
	{
		[Fact]
		public void OutputAndExitCodeComeBackAndArgumentsPassIntact()
		{
			string tool = Path.Combine(Programs.TempDir(), "tool.exe");
			File.WriteAllText(tool, "#!/bin/sh\nfor a in \"$@\"; do printf '<%s>\\n' \"$a\"; done\necho oops >&2\nexit 3\n");
			System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();

			// Each reaches the tool as a Windows program reads it: $, (, \ and quotes as they are.
			string arg = "a b\"c'd pa$$w(x\\y\\";
			string args = ExecUtils.escapeCmdArgument(arg) + " a\\b";
			ExecUtils.ExecResult result = ExecUtils.execExtUtil(tool, args);

			Assert.Equal(3, result.ExitCode);
			Assert.Equal("<" + arg + ">\n<a\\b>\n\n-----\noops\n", result.OutputString);

			// cmd's | outside quotes joins the tool to another program.
			result = ExecUtils.execExtUtil(tool, args + " | tr ab AB");
			Assert.Equal((0, "<" + arg.Replace("a", "A").Replace("b", "B") + ">\n<A\\B>\n\n-----\noops\n"), (result.ExitCode, result.OutputString));
		}

		[Fact]
		public void Utf8InputReachesTheTool()
		{
			string output = ExecUtils.execUtil("cat", "", "grüße", null);
			Assert.Equal("grüße", output);
		}

		[Fact]
		public void FailingToolThrowsWithItsOutput()
		{
			var ex = Assert.Throws<System.Exception>(() => ExecUtils.execUtil("sh", "-c \"echo broken; exit 1\""));
			Assert.Contains("broken", ex.Message);
		}
	}
}
