using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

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
				xml.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>", System.Security.SecurityElement.Escape(values[i]), System.Security.SecurityElement.Escape(values[i + 1]));
			File.WriteAllText(Path.Combine(key, "values.xml"), xml.Append("</values>").ToString());
			return root;
		}

		/// <summary>
		/// A copy of this checkout's registry (var/registry) in a new folder, with string values
		/// set (HKLM key, value name, value …; "" names the default value, a null value removes it).
		/// </summary>
		public static string RegistryCopy(params string[] keyNameValues)
		{
			string source = Path.Combine(Bin, "..", "var", "registry"), root = TempDir();
			foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory(root + dir.Substring(source.Length));
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
				File.Copy(file, root + file.Substring(source.Length));
			for (int i = 0; i + 2 < keyNameValues.Length; i += 3)
			{
				string key = Path.Combine(root, "LocalMachine", keyNameValues[i].ToLowerInvariant().Replace('\\', '/'));
				string file = Path.Combine(key, "values.xml");
				Directory.CreateDirectory(key);
				var values = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
				values.Root.Elements("value").Where(v => (string)v.Attribute("name") == keyNameValues[i + 1]).Remove();
				if (keyNameValues[i + 2] != null)
					values.Root.Add(new XElement("value", new XAttribute("name", keyNameValues[i + 1]), new XAttribute("type", "string"), keyNameValues[i + 2]));
				values.Save(file);
			}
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
