using System;
using System.Diagnostics;
using System.IO;

// The tests share the panel's database, registry and services: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Starts a program of bin/ under Mono as ./run does, with a registry of the test's own when
	/// one is given, and returns its exit code and output.
	/// </summary>
	static class Programs
	{
		public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

		public static (int exitCode, string output) Run(string name, string registry, params string[] args)
		{
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, name + ".exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "'" + a.Replace("'", "'\\''") + "'")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			if (registry != null)
				start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			using (var p = Process.Start(start))
			{
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				return (p.ExitCode, output);
			}
		}

		/// <summary>
		/// A new registry folder holding HKLM\SOFTWARE\Zalnotor\PSA Config\Config with the given
		/// string values (name, value, name, value …).
		/// </summary>
		public static string Registry(params string[] values)
		{
			string root = TempDir();
			string key = Path.Combine(root, "LocalMachine", "software", "zalnotor", "psa config", "config");
			Directory.CreateDirectory(key);
			var xml = new System.Text.StringBuilder("<values>");
			for (int i = 0; i + 1 < values.Length; i += 2)
				xml.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>", values[i], values[i + 1]);
			File.WriteAllText(Path.Combine(key, "values.xml"), xml.Append("</values>").ToString());
			return root;
		}

		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "psatest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
