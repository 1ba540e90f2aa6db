using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace psacommon
{
	/// <summary>
	/// Summary description for ExecUtil.
	/// </summary>
	public class ExecUtils
	{
		public class ExecResult
		{
			public int ExitCode = -1;
			public string OutputString = "";
		}
		/// <summary>
		/// esc1 lists the characters that force quoting in escapeCmdArgument. esc2 lists the
		/// cmd.exe metacharacters that escapeCmdLine handles.
		/// </summary>
		private const string esc1="\"&<>[]{}^=;!'+,`~|";
		private const string esc2="&<>^|()";

		/// <summary>
		/// Returns arg unchanged unless it is empty or holds whitespace or an esc1 character.
		/// Otherwise it wraps arg in quotes and backslash-escapes each quote and each backslash run
		/// before a quote or the closing quote. For example, a"b becomes "a\"b", and a b\ becomes
		/// "a b\\".
		/// </summary>
		public static string escapeCmdArgument(string arg)
		{
			bool escaped=false;
			if( arg=="" )
				escaped=true;
			else
			{
				foreach( char c in arg )
					if( char.IsWhiteSpace(c) || esc1.IndexOf(c)!=-1 )
					{
						escaped=true;
						break;
					}
			}
			if( !escaped )
				return arg;

			StringBuilder result=new StringBuilder(arg.Length*2);
			// Starts true because trailing backslashes sit just before the closing quote that gets
			// added.
			bool slashNeedEscape=true;
			for( int i=arg.Length-1; i>=0; --i )
			{
				result.Insert(0, arg[i]);
				slashNeedEscape=arg[i]=='"' || (arg[i]=='\\' && slashNeedEscape);
				if( slashNeedEscape )
					result.Insert(0, '\\');
			}
			result.Insert(0, '"');
			result.Append('"');
			return result.ToString();
		}

		/// <summary>
		/// State 0 is outside quotes, state 1 is inside quotes, and state 2 is the character after
		/// a backslash inside quotes, which is copied literally. nArgQuoteCount counts every input
		/// quote, including escaped ones. Its parity follows cmd.exe, which toggles quoting on each
		/// quote and ignores backslashes. Where the parity and the state disagree, a '^' or '"' is
		/// put before the metacharacter.
		/// </summary>
		public static string escapeCmdLine(string arg)
		{
			StringBuilder result=new StringBuilder(arg.Length*2);
			int nArgQuoteCount=0;
			int state=0;
			for(int i=0; i<arg.Length; ++i)
			{
				if (arg[i]=='"')
					nArgQuoteCount++;
				switch (state)
				{
					case 0:
						if (arg[i]=='"')
							state=1;
						else if (esc2.IndexOf(arg[i])!=-1 && (nArgQuoteCount&1)==1)
							result.Append('"');
						result.Append(arg[i]);
						break;
					case 1:
						if (esc2.IndexOf(arg[i])!=-1)
						{
							if ((nArgQuoteCount&1)!=1)
								result.Append('^');
							result.Append(arg[i]);
						}
						else
						{
							result.Append(arg[i]);
							if (arg[i]=='\\')
								state=2;
							else if (arg[i]=='"')
								state=0;
						}
						break;
					case 2:
						result.Append(arg[i]);
						state=1;
						break;
				}
			}
			return result.ToString();
		}
		/// <summary>
		/// Execute external Win32 utility (utf8Utility = false)
		/// Second parametr is array of arguments strings
		/// Removed all string after 0 character (restriction of CreateProcess function) 
		/// In case of utf8Utility true can throw exception where 
		/// you can get cgi utility exit code	/// </summary>
		/// <param name="utilName"></param>
		/// <param name="Arguments"></param>
		/// <param name="utf8Utility"></param>
		/// <returns></returns>
		public static ExecResult execExtUtil(string utilName, string Arguments)
		{
			return execExtUtil(utilName, Arguments, null, null, false);
		}

		public static ExecResult execExtUtil(string utilName, string Arguments, bool utf8Utility)
		{
			return execExtUtil(utilName, Arguments, null, null, utf8Utility);
		}

		public static ExecResult execExtUtil(string utilName, string Arguments, string inputString, Hashtable envs)
		{
			return execExtUtil(utilName, Arguments, inputString, envs, false);
		}

		public static ExecResult execExtUtil(string utilName, string Arguments, string inputString, Hashtable envs, bool utf8Utility)
		{
			return execExtUtil(utilName, Arguments, inputString, envs, utf8Utility, null);
		}

		public static ExecResult execExtUtil(string utilName, string Arguments, string inputString, Hashtable envs, bool utf8Utility, string workingDirectory)
		{
			
			// Try to get comspec
			string cmdPath = Environment.GetEnvironmentVariable("COMSPEC");
			// If COMSPEC is unset or empty, falls back to cmd.exe found on the search path.
			if (cmdPath==null || cmdPath.Length==0)
				cmdPath = "cmd.exe";
			
			string cmd;
			if (utilName.Length==0)
			{
				cmd = "/c \""+escapeCmdLine(Arguments)+"\"";
			}
			else
			{
				cmd = "/c \""+"\""+utilName+"\" "+escapeCmdLine(Arguments)+"\"";
			}
			// Where there is no cmd.exe (Unix), /bin/sh -c runs the same command line, translated
			// by psaobsolete's ShellCommand.
			if (Path.DirectorySeparatorChar == '/')
			{
				cmdPath = "/bin/sh";
				cmd = psaobsolete.ShellCommand.Arguments(psaobsolete.ShellCommand.Script(utilName, Arguments));
			}

			// Create new console process and wait while it completted 
			Process proc = new Process();
			
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.RedirectStandardOutput = true;
			proc.StartInfo.RedirectStandardError = true;
			// Stdin is redirected only when input is given.
			if( inputString != null )
				proc.StartInfo.RedirectStandardInput = true;

			proc.StartInfo.FileName = cmdPath;
			proc.StartInfo.Arguments = cmd;
			proc.StartInfo.CreateNoWindow = true;
			// Without an explicit directory, the child starts in the system directory, not the
			// caller's current directory.
			if (workingDirectory != null)
				proc.StartInfo.WorkingDirectory = workingDirectory;
			else
				proc.StartInfo.WorkingDirectory = System.Environment.SystemDirectory;
			// Customize environment
			if(envs!=null)
			{
				foreach(string key in envs.Keys)
				{
					// These entries add to or override the inherited environment.
					proc.StartInfo.EnvironmentVariables[key]=(string)envs[key];
				}
			}

			// Run process
			proc.Start();
			if( inputString != null )
			{
				// Input is written on a separate task so that the output is read at the same time.
				System.Threading.Tasks.Task.Run(() =>
				{
					// Writes raw UTF-8 bytes, bypassing the encoding of StandardInput.
					if (utf8Utility)
					{
						UTF8Encoding utfEncoding = new UTF8Encoding ();
						byte[] inputBytes = utfEncoding.GetBytes (inputString);
						proc.StandardInput.BaseStream.Write (inputBytes, 0, inputBytes.Length);
						proc.StandardInput.Close();
					}
					else
					{
						proc.StandardInput.Write( inputString );
						// Closing stdin signals end of input, so the child does not wait for more.
						proc.StandardInput.Close();
					}
				});
			}

			ExecResult res = new ExecResult();
			string stdoutStr = string.Empty;
			string stderrStr = String.Empty;
			// Stderr is read on a separate task while stdout is read here, so that neither pipe
			// fills up and blocks the child.
			if (utf8Utility)
			{
				System.Threading.Tasks.Task<string> stderrTask = System.Threading.Tasks.Task.Run(() => GetReaderString(proc.StandardError));
				stdoutStr = GetReaderString(proc.StandardOutput);
				stderrStr = stderrTask.Result;
			}
			else
			{
				System.Threading.Tasks.Task<string> stderrTask = proc.StandardError.ReadToEndAsync();
				stdoutStr = proc.StandardOutput.ReadToEnd();
				stderrStr = stderrTask.Result;
			}
			string output = stdoutStr;
			// The separator is added only when both stdout and stderr are non-blank. Stderr always
			// comes after stdout.
			if ((!String.IsNullOrEmpty(stderrStr)) && (!String.IsNullOrEmpty(stderrStr.Trim())) &&
                    (!String.IsNullOrEmpty(output)) && (!String.IsNullOrEmpty(output.Trim())))
            {
				output += Environment.NewLine;
				output += "-----" + Environment.NewLine; 
            }
			output += stderrStr;
			res.OutputString = output;
			proc.WaitForExit();
			res.ExitCode = proc.ExitCode;

			return res;
		}

		/// <summary>
		/// Reads raw bytes until end of stream and decodes them as UTF-8, ignoring the reader's own
		/// encoding.
		/// </summary>
		private static string GetReaderString(StreamReader outputReader)
		{
			ArrayList bytes = new ArrayList();
			while (true)
			{
				int readByte = outputReader.BaseStream.ReadByte();
				if (0 > readByte)
				{
					break;
				}
				bytes.Add(Convert.ToByte(readByte));
			}
			Byte[] abResult = (Byte[])bytes.ToArray(typeof(Byte));
			UTF8Encoding utfEncoding = new UTF8Encoding ();
			string output = utfEncoding.GetString(abResult);
			return output;
		}

		/// <summary>
		/// This method simplificate execExtUtil method and throw exception if external util 
		/// will return code errors (not zerro as recommended)
		/// </summary>
		/// <param name="utilName"></param>
		/// <param name="Arguments"></param>
		/// <returns></returns>
		public static string execUtil(string utilName, string Arguments)
		{
			return execUtil(utilName, Arguments, null, null);
		}

		/// <summary>
		/// Throws with the command and its output when the exit code is non-zero. On success it
		/// returns stdout and stderr combined.
		/// </summary>
		public static string execUtil(string utilName, string Arguments, string inputString, Hashtable envs)
		{
			ExecResult res = execExtUtil(utilName, Arguments, inputString, envs, true);
			if( res.ExitCode != 0)
				throw new Exception("Error in execute ''"+utilName+"' "+Arguments+"':"+Environment.NewLine+Environment.NewLine+res.OutputString);
			return res.OutputString;
		}
	}
}
