using System;
using System.Text;

namespace psaobsolete
{
	/// <summary>
	/// A Windows command line run where there is no cmd.exe (Unix): as an sh script. The line is
	/// split into arguments by Windows' rules (the MS C runtime's, by which each program there
	/// splits its own): outside quotes whitespace separates; a quote toggles quoting; 2n
	/// backslashes and a quote give n backslashes and a toggle, 2n+1 backslashes and a quote n
	/// backslashes and a literal quote; other backslashes are literal. Each argument reaches sh in
	/// single quotes, so that $, `, (, ), *, ?, # and \ keep their meaning to the program. The cmd
	/// operators the callers use, | and &gt;, outside quotes stay sh's (with cmd false, a program
	/// started directly as CreateProcess does, they are arguments too). Each command's program
	/// takes slashes for backslashes, and a .NET program (*.exe with a CLI header) starts as
	/// mono PROGRAM. cmd's own command type (print files) is a function in place of sh's.
	/// </summary>
	public static class ShellCommand
	{
		/// <summary>
		/// The script for a tool (none: the line's first word) and its arguments, as cmd.exe /c
		/// "\"tool\" arguments" runs them.
		/// </summary>
		public static string Script(string tool, string arguments, bool cmd = true)
		{
			string line = string.IsNullOrWhiteSpace(tool) ? arguments : "\"" + tool + "\" " + arguments;
			StringBuilder script = new StringBuilder("type() { cat \"$@\"; };"), word = null;
			bool quoted = false, program = true;
			for (int i = 0; i <= line.Length; i++)
			{
				char c = i < line.Length ? line[i] : ' ';
				if (!quoted && (char.IsWhiteSpace(c) || cmd && (c == '|' || c == '>')))
				{
					if (word != null)
					{
						string text = program ? word.ToString().Replace('\\', '/') : word.ToString();
						script.Append(program && IsManagedProgram(text) ? " mono " : " ").Append(Quote(text));
						program = false;
						word = null;
					}
					if (!char.IsWhiteSpace(c))
					{
						script.Append(' ').Append(c);
						program = c == '|';
					}
					continue;
				}
				word = word ?? new StringBuilder();
				int n = 0;
				while (i + n < line.Length && line[i + n] == '\\')
					n++;
				if (i + n < line.Length && line[i + n] == '"')
				{
					word.Append('\\', n / 2);
					if (n % 2 == 1)
						word.Append('"');
					else
						quoted = !quoted;
					i += n;
				}
				else
				{
					word.Append(line, i, Math.Max(n, 1));
					i += Math.Max(n, 1) - 1;
				}
			}
			return script.ToString();
		}

		/// <summary>
		/// The arguments of /bin/sh for Mono's ProcessStartInfo that run the script.
		/// </summary>
		public static string Arguments(string script)
		{
			return "-c " + Quote(script);
		}

		static string Quote(string text)
		{
			return "'" + text.Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// A .NET program is a PE file ("MZ") with a CLI header; a native tool here is not a PE file.
		/// </summary>
		static bool IsManagedProgram(string path)
		{
			try
			{
				return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && System.Reflection.AssemblyName.GetAssemblyName(path) != null;
			}
			catch
			{
				return false;
			}
		}
	}
}
