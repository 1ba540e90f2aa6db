using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ixvarel
{
	/// <summary>
	/// Summary description for ExecUtils.
	/// </summary>
	public class ExecUtils 
	{
		#region escaping functions
		/// <summary>
		/// Any whitespace or any of these characters forces the argument to be quoted, because the
		/// command shell would otherwise treat it as syntax.
		/// </summary>
		private const string	esc1 = "\"&<>[]{}^=;!'+,`~|";		// See KB #830473, the character removed on this line in new compared to old don't need to be escaped.
		/// <summary>
		/// Shell operators that need a caret or an opening quote in escapeCmdLine so that cmd.exe
		/// does not act on them.
		/// </summary>
		private const string   esc2 = "&<>^|()";					// characters escaped when echoing eacape arguments to the command prompt.


		public static string escapeCmdArgument(string arg)
		{
			bool	hasToQuote;
			StringBuilder	sb;
			bool	doQuote;

			// first figure out if each individual argument needs to be quote
			// Note: cmd.exe processes the command line arguments differently than
			//       CommandLineToArgv(A/W).  Therefore each argument need to be
			//		 qutoed individually and separately.  Otherwise "a "   "b" would be escaped
			//       as """a   ""b""" to the parser running with CommandLineToArgv results
			//		 in {"a ", "   b"} while running from cmd.exe gives {"a ", " ", " ", "b"}.
			hasToQuote = false;

			// An empty argument becomes "" so it still counts as a separate argument instead of
			// vanishing.
			if( arg == "" )
				hasToQuote = true;
			else
				foreach( char c in arg )
					if( Char.IsWhiteSpace(c) || esc1.IndexOf(c) != -1 )
					{
						hasToQuote = true;
						break;
					}

			// if not no need to quote so can return the argument directly
			// without going though the actual character by character escaping 
			if( ! hasToQuote )
				return arg;

			// if needs to be quoted, append " at the begining and the end of the
			// string and escape all the quote and \ in the string.
			//
			// 1. For " quote: replace " with \" as suggested on KB #830473
			// 2. For \     : replace \ with \\ only when \ is followed by \ or " because
			//    suggestion on KB #830473 conflict with the results running the program
			//    with CommandLineToArgvW().  According to KB #830473 "c:\path\" with
			//    original argument "escaped? (New Line)" will show up as "escaped?Ã¢ÂÂ¢"
			//    using exe with CommandLineToArgv however got a different result
			//    "c:\path" asanticipated.  But on the other side given argument 
			//    "c:\\folder1 c:\folder2\" should be replaced to
			//    ""c:\\folder1" "c:\folder2\\"" to get it worked with CommandLineToArgvW.
			//    [This is actually how CRT parse the command line into arguments.]
			//

			sb = new StringBuilder(arg.Length*2);
			doQuote = true;

			// The loop walks backwards so each backslash knows whether only backslashes, then a
			// quote or the closing quote, follow it. doQuote starts true because the closing quote
			// comes right after the last character. For example, c:\path\ becomes "c:\path\\", a"b
			// becomes "a\"b", and a\b stays "a\b".
			for( int i=arg.Length-1; i>=0; i-- )
			{
				sb.Insert( 0, arg[i] );

				// A quote is always escaped. A backslash is escaped only when the character after
				// it was escaped too, so whole runs of backslashes before a quote are doubled.
				doQuote	= arg[i]=='"' || (arg[i]=='\\' & doQuote);
				if( doQuote )
					sb.Insert( 0, '\\' );
			}
			// The quotes are added after the loop so they are not treated as part of the argument
			// while it is escaped.
			sb.Insert(0, '"');
			sb.Append('"');
			return sb.ToString();
		}


		public static string escapeCmdLine(string arg)
		{
			StringBuilder	sb;
			int		needQuote=0;
			int		quoteOpen=0;

			// figure out when to insert " and ^ to line in order for
			// the arguments are processed corredtly by different process
			//
			// This routine was most important for avmgr.exe call avmgrsvc.exe with
			// arguements escaped by escapeCmdArgument and wrapping by cmd /c command.
			// It need to parsed differently for cmd.exe and CommandLineToArgvW then
			// called by avmgrsvc.exe.
			//
			// Technically, we aren't able to implement a universal implementation
			// since arguments by definition are escpaed in different ways for different
			// applications.  In most of the case, processes running cmd.exe are those
			// following MS C runtime's conversion from command line to argv.
			// If application follow that convention, the arguments passed into this
			// function should all be already escaped using the function above and
			// cmd.exe and the others all parse the argument the same as C runtime
			// expect.
			//
			// On the other hand, some tools operate to the opposite way, that is,
			// they are more likely following this rule to convert command line to
			// argv:	(from
			// http://www.google.com/search?hl=en&lr=&oi=defmore&q=define:Command-line+processing&sa=X&oi=glossary_definition&ct=title)
			//
			// Within the CreateProcess function, the largest portion of application 
			// initialization is performed. Using the same criteria that the C run-time 
			// library uses, CreateProcess separates the command line into argc and 
			// argv[] and makes them available through the global variable __argv. 
			// All white space characters (space, tab, and linefeed) that follow an 
			// unquoted backslash cause the string that precedes them to be terminated. 
			// A string, bracketed by double quotation marks, is termed a "quoted 
			// string."  A quoted string, preceded with an unquoted backslash (\), is
			// also terminated by a white space character, but the backslash is not
			// included in the resulting argv entry.  A quoted string that spans a
			// white space characterÃ¢ÂÂexample: A quoted "string with" internal 
			// spaces (including a line feed)Ã¢ÂÂcauses the total string to be embedded
			// in the current argv character string.  A quoted string immediately 
			// preceded with an unquoted backslash causes the backslash to be deleted, 
			// causing the quoted string to be embedded in a preceding or subsequent 
			// argv string. The quotation marks that precede or close a quoted string 
			// are not included in the resulting argv entry. Finally, a pair of quotation
			// marks within a quoted string are interpreted as a single quotation mark 
			// embedded in an argv entry.  All of these characters are de-fanged in 
			// the parent (command prompt) context before executing the child of CreateProcess. 
			// That is, the command prompt escapes all these characters with carets 
			// ( ^ ), which mask the significance of the special handling issues.
			//
			// Usually, the special chracters, like >, |, &, cause troubles by
			// not being quoted or quoted.
			//

			// setup initial buffer to this string up to length*2
			sb = new StringBuilder(arg.Length*2);


			// process all the chracters in arguments and decide to insert
			// " or ^ chracters accordingly
			int iq = 0;
			// One left-to-right pass. quoteOpen is 0 outside quotes, 1 inside quotes, and 2 right
			// after a backslash inside quotes.
			foreach( char c in arg )
			{
				// iq counts every quote seen so far, including the current one. An odd count means
				// the quote parity is open at this character.
				if( c == '"' )
					iq ++;


				// initial
				switch( quoteOpen )
				{
					// the character is not quoted
					case 0:		// not quoted
						// Outside quotes, an operator gets an extra quote in front of it while the
						// parity is odd. Every character is then copied unchanged.
						if( c == '"' )
							quoteOpen = 1;
						else if( esc2.IndexOf(c) != -1 && ((iq & 1) == 1) )
							sb.Append('"');

						sb.Append(c);
						break;

					// in a quoted string

					// the character is quoted
					case 1:		// actually quoted
						// valid for cmd.exe while avmgrsvc.exe can accept both "" and \"
						if( esc2.IndexOf(c) != -1 ) 
						{
							// Inside quotes, an operator gets a caret only when the quote parity
							// is even, so that cmd.exe treats it as a literal.
							if( (iq & 1) != 1 ) 
								sb.Append('^');
							sb.Append(c);
						}
						else
						{
							sb.Append(c);
							// A backslash moves to state 2 so the next character is copied without
							// changing the state. This way \" does not close the quoted span.
							if( c == '\\' )			// close quote by '\' + '"'
								quoteOpen = 2;
							else if( c == '"' )		// close quote by ' ' '\t' '\n'
								quoteOpen = 0;
						}
						break;

					// the previous character is \ so could have quoted by '\' + '"'
					case 2:		// need quote??
						// The character after a backslash is copied as it is, and the state goes
						// back to being inside quotes.
						sb.Append(c);
						quoteOpen = 1;
						break;
				}
			}

			// return value of the argument.
			return sb.ToString();
		}

		#endregion escaping functions

		/// <summary>
		/// Executes the utility
		/// </summary>
		/// <param name="utilName">Utility's executable name</param>
		/// <param name="Arguments">Arguments to be passed to the utility</param>
		/// <returns></returns>
		public static ExecResult execExtUtil(string utilName, string Arguments)
		{
			return execExtUtil(utilName, Arguments, null, null, false);
		}
        
        /// <summary>
		/// Executes the utility
		/// </summary>
		/// <param name="utilName">Utility's pathless executable name</param>
		/// <param name="Arguments">Arguments to be passed to the utility</param>
		/// <param name="utf8Utility">Use UTF-8 system encoding for process</param>
		/// <returns></returns>
		public static ExecResult execExtUtil(string utilName, string Arguments, bool utf8Utility)
        {
            return execExtUtil(utilName, Arguments, null, null, utf8Utility);
        }
        
		/// <summary>
		/// Executes the utility
		/// </summary>
		/// <param name="utilName">Utility's executable name</param>
		/// <param name="Arguments">Arguments to be passed to the utility</param>
		/// <param name="inputString">String to be passed in the std input</param>
		/// <param name="envs">Enviroment variables</param>
		/// <returns></returns>
		public static ExecResult execExtUtil(string utilName, string Arguments, string inputString, System.Collections.Hashtable envs)
		{
			return execExtUtil(utilName, Arguments, inputString, envs, false);
		}

		/// <summary>
		/// Executes the utility
		/// </summary>
		/// <param name="utilName">Utility's executable name</param>
		/// <param name="Arguments">Arguments to be passed to the utility</param>
		/// <param name="inputString">String to be passed in the std input</param>
		/// <param name="envs">Enviroment variables</param>
		/// <param name="utf8Utility">Use UTF-8 system encoding for process</param>
		/// <returns></returns>
		public static ExecResult execExtUtil(string utilName, string Arguments, string inputString, System.Collections.Hashtable envs, bool utf8Utility)
		{
			return execExtUtil(utilName, Arguments, inputString, envs, utf8Utility, null);
		}

		public static ExecResult execExtUtil(string utilName, string Arguments, string inputString, System.Collections.Hashtable envs, bool utf8Utility, string workingDirectory)
		{
			System.Diagnostics.Process newProcess;
			ExecResult	execOutResult = new ExecResult();
			string	executeOut = 	string.Empty;
			string	executeOutID = string.Empty;

			// The process is already running and any input is piped in and closed while its
			// output is read.
			newProcess = startUtilProcess(utilName, Arguments, inputString, envs, utf8Utility, workingDirectory);

			if (utf8Utility)
			{
				// In UTF-8 mode the raw bytes are decoded as UTF-8 instead of with the reader's
				// encoding.
				System.Threading.Tasks.Task<string> errTask = System.Threading.Tasks.Task.Run(() => GetReaderString(newProcess.StandardError));
				executeOut = GetReaderString(newProcess.StandardOutput);
				executeOutID = errTask.Result;
			}
			else
			{
				System.Threading.Tasks.Task<string> errTask = newProcess.StandardError.ReadToEndAsync();
				executeOut = newProcess.StandardOutput.ReadToEnd();
				executeOutID = errTask.Result;
			}

			string	outputString = executeOut;

			// The "-----" separator is added only when both stdout and stderr contain text other
			// than whitespace. Otherwise they are joined with nothing between them.
			if (! ( string.IsNullOrEmpty(executeOutID) || string.IsNullOrEmpty(executeOutID.Trim()) ||
					string.IsNullOrEmpty(outputString) || string.IsNullOrEmpty(outputString.Trim()) ) )
			{
				outputString += Environment.NewLine;
				outputString += "-----" + Environment.NewLine;
			}

			outputString += executeOutID;
			execOutResult.OutputString = outputString;
			// The wait comes after both streams are read to the end. ExitCode can be read only
			// after the process has exited.
			newProcess.WaitForExit();
			execOutResult.ExitCode = newProcess.ExitCode;

			return execOutResult;
		}

		private static System.Diagnostics.Process startUtilProcess(string utilName, string Arguments, string inputString, System.Collections.Hashtable envs, bool utf8Utility, string workingDirectory)
		{
			// Uses the shell named by COMSPEC, falling back to cmd.exe when it is unset or blank.
			string	cmd= System.Environment.GetEnvironmentVariable("COMSPEC");

			if (String.IsNullOrWhiteSpace(cmd))
				cmd = "cmd.exe";
				
			string	args;
			// After /c the whole command is wrapped in one extra pair of quotes. The tool name is
			// quoted on its own so a path with spaces stays one token. Without a tool name,
			// Arguments is run as the complete command.
			if ( string.IsNullOrWhiteSpace(utilName) )
				args = "/c \"" + escapeCmdLine(Arguments) + "\"";
			else
			    args = "/c \""+  "\"" + utilName + "\" " + escapeCmdLine(Arguments) + "\"";
			// Where there is no cmd.exe (Unix), /bin/sh -c runs the same command line, translated
			// by psaobsolete's ShellCommand.
			if (System.IO.Path.DirectorySeparatorChar == '/')
			{
				cmd = "/bin/sh";
				args = psaobsolete.ShellCommand.Arguments(psaobsolete.ShellCommand.Script(utilName, Arguments));
			}

			System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();
			processInfo.UseShellExecute = false;
			processInfo.RedirectStandardOutput = true;
			processInfo.RedirectStandardError = true;

			processInfo.FileName = cmd;
			processInfo.Arguments = args;
			processInfo.CreateNoWindow = true;
			// With no working directory given, the system directory is used, not the caller's
			// current directory.
			processInfo.WorkingDirectory = workingDirectory ?? Environment.SystemDirectory;
			// Standard input is redirected only when there is input to send. Closing it afterwards
			// gives the child end-of-file.
			processInfo.RedirectStandardInput = inputString != null;

			// The given variables are added to or override the inherited environment. Every value
			// must be a string, or the cast throws.
			if (null != envs)
				foreach (string key in envs.Keys)
					processInfo.EnvironmentVariables[key] = (string)envs[key];

			System.Diagnostics.Process newProcess = System.Diagnostics.Process.Start(processInfo);
			if (inputString != null)
			{
				// Input is written on a separate task so the caller can read output at the same time.
				System.Threading.Tasks.Task.Run(() =>
				{
					if (utf8Utility)
					{
						// Writes raw UTF-8 bytes to the base stream, so the writer's own encoding is
						// bypassed. UTF8Encoding() adds no byte order mark.
						UTF8Encoding encoding = new UTF8Encoding();
						byte[] bytesutf8 = encoding.GetBytes(inputString);
						newProcess.StandardInput.BaseStream.Write( bytesutf8, 0, bytesutf8.Length );
					}
					else
						newProcess.StandardInput.Write(inputString);

					newProcess.StandardInput.Close();
				});
			}

			return newProcess;
		}


		/// <summary>
		/// The returned process belongs to the caller, who reads any redirected output and waits
		/// for it.
		/// </summary>
		internal static Process execExtUtilAsync(string utilName, IEnumerable<string> arguments = null, string inputString = null,
			bool redirectStandardOutput = false, bool redirectStandardError = false)
        {
			Process.StartInfo startInfo = new Process.StartInfo()
			{
				Command = utilName,
				Arguments = arguments,
				RedirectStandardInput = inputString != null,
				RedirectStandardOutput = redirectStandardOutput,
				RedirectStandardError = redirectStandardError
			};

			var process = new Process();
			process.Start(startInfo);

			if (inputString != null)
			{
				process.StandardInput.Write(inputString);
				process.StandardInput.Close();
			}

			return process;
        }

		private static String GetReaderString(System.IO.StreamReader outputReader)
		{
            ArrayList x = new ArrayList();
            for (;;)
            {
                // Reads every byte until end of stream and then decodes all of them at once, so
                // multi-byte UTF-8 sequences are never split.
                int intGetByte = outputReader.BaseStream.ReadByte();
                if (0 > intGetByte)
                    break;
                x.Add((byte)intGetByte);
            }
            Byte[] utf8bytes = (Byte[])x.ToArray(typeof(Byte));
            UTF8Encoding utf8 = new UTF8Encoding();
            string	executeOut = utf8.GetString(utf8bytes);
			return executeOut;
		}

		public static string execUtil(string utilName, string Arguments)
		{
			return execUtil(utilName, Arguments, null, null);
		}

		/// <summary>
		/// Executes the utility with inputString piped and returns output
		/// </summary>
		///See ExecExtUtil and startUtilProcess prolog
		/// <param name="inputString">The string inputted to the process</param>
		public static string execUtil(string utilName, string Arguments, string inputString, System.Collections.Hashtable envs)
		{
			// Always runs in UTF-8 mode. A non-zero exit code throws an exception that includes
			// the combined output, so callers get output only on success.
			ExecResult execResult = execExtUtil(utilName, Arguments, inputString, envs, true);

			if (execResult.ExitCode != 0)
			{
				throw new Exception("Error (" + execResult.ExitCode + ") in execute ''" +
					utilName + "' " + Arguments + "':" +
					Environment.NewLine + Environment.NewLine + execResult.OutputString);
			}

			return execResult.OutputString;
		}


		public class ExecResult 
		{
			public ExecResult()
			{
			}
			/// <summary>
			/// Stays -1 unless it is set from a finished process.
			/// </summary>
			public int ExitCode = -1;
			public string OutputString	= "";
		}
	}
}
