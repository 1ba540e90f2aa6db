using System;
using System.IO;
using System.Threading.Tasks;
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

		/// <summary>
		/// A tool that writes more to standard error than a pipe holds before it reads its large
		/// input and echoes it ends, through psacommon's and ixvarel's ExecUtils, with both outputs.
		/// </summary>
		[Fact]
		public void LargeInputAndErrorOutputBlockNeitherTheToolNorTheCaller()
		{
			string tool = Path.Combine(Programs.TempDir(), "echo.exe");
			File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' e >&2\ncat\n");
			System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();
			string input = new string('i', 200000);

			foreach (Func<string> exec in new Func<string>[] {
				() => ExecUtils.execExtUtil(tool, "", input, null).OutputString,
				() => ixvarel.ExecUtils.execExtUtil(tool, "", input, null).OutputString })
			{
				var run = Task.Run(exec);
				Assert.True(run.Wait(60000), "the tool and the caller wait for each other");
				Assert.Equal(input + "\n-----\n" + new string('e', 200000), run.Result);
			}
		}

		[Fact]
		public void FailingToolThrowsWithItsOutput()
		{
			var ex = Assert.Throws<System.Exception>(() => ExecUtils.execUtil("sh", "-c \"echo broken; exit 1\""));
			Assert.Contains("broken", ex.Message);
		}
	}
}
