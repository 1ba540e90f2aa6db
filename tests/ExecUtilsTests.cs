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
			File.WriteAllText(tool, "#!/bin/sh\nfor a in \"$@\"; do echo \"<$a>\"; done\necho oops >&2\nexit 3\n");
			System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();

			string args = ExecUtils.escapeCmdArgument("a b\"c'd") + " " + ExecUtils.escapeCmdArgument("plain");
			ExecUtils.ExecResult result = ExecUtils.execExtUtil(tool, args);

			Assert.Equal(3, result.ExitCode);
			Assert.Equal("<a b\"c'd>\n<plain>\n\n-----\noops\n", result.OutputString);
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
