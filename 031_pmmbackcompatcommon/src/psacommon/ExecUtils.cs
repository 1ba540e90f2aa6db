using System;
using System.Text;
using System.Collections;

namespace psacommon
{
    /// <summary>
    /// The ExecUtils class is a helper utility class for launching command line utility programs.
    /// </summary>
    public class ExecUtils
    {
        public class ExecResult
        {
            public int ExitCode = -1;
            public string OutputString = "";
        }

        private const string esc1 = "\"&<>[]{}^=;!'+,`~|";
        private const string esc2 = "&<>^|()";

        /** 
         * Converts a command-argument encoding according to the 
         * escaping/quoting convention used by cmd.exe.
         * 
         * NOTE:: This function cannot convert the command-line arguments , 
         * it only convert one command-argument encoding according to 
         * the escaping/quoting convention used by cmd.exe platform. For more details 
         * about this , refer to the following links 
         * "http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dnwue/html/undocumentedgems.asp" 
         */
        public static string escapeCmdArgument(string arg)
        {
            bool needEscape = false;
            StringBuilder sb = null;
            bool prevBS;

            // An empty argument has to be quoted, otherwise it would disappear from the command
            // line.
            if (arg == "")
                needEscape = true;
            else
                // test for whitespace and special characters
                foreach (char ch in arg)
                    if (Char.IsWhiteSpace(ch) || esc1.IndexOf(ch) != -1)
                    {
                        needEscape = true;
                        break;
                    }

            if (!needEscape)
                return arg;

            // apply escape logic

            sb = new StringBuilder(arg.Length * 2);
            // The string is walked from the end so that backslashes running up to a quote, or up
            // to the closing quote, are doubled. For example, a\ b\ becomes "a\ b\\".
            prevBS = true;

            for (int i = arg.Length - 1; i >= 0; i--)
            {
                sb.Insert(0, arg[i]);
                prevBS = arg[i] == '"' || (arg[i] == '\\' && prevBS);
                if (prevBS) sb.Insert(0, '\\');
            }

            sb.Insert(0, '"');
            sb.Append('"');

            return sb.ToString();
        }

       /**
        * The escapeCmdLine() converts argument encoding according to the 
        * escaping/quoting convention used by cmd.exe.
        *
        * Please refer MSDN link, for more details 
        * "http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dnwue/html/undocumentedgems.asp" 
        */

        public static string escapeCmdLine(string arg)
        {
            StringBuilder sb = new StringBuilder(arg.Length * 2);
            int lastQuote = 0;		// 0: no quote, 1: quote, 2: quote followed with backslashes
            int nQuotes = 0;

            for (int i = 0; i < arg.Length; i++)
            {
                // The quote count is kept so that characters in esc2 found after an odd number of
                // quotes can be handled as being inside a quoted span.
                if (arg[i] == '"') nQuotes++;

                switch (lastQuote)
                {
                    case 0:
                        // outside quotes
                        if (arg[i] == '"')
                            lastQuote = 1;
                        else if (esc2.IndexOf(arg[i]) != -1 && (nQuotes & 1) == 1)
                            sb.Append("\"");
                        sb.Append(arg[i]);
                        continue;
                    case 1:
                        // inside quotes or directly after a closing one
                        if (esc2.IndexOf(arg[i]) != -1)
                        {
                            // Outside quotes a cmd metacharacter is escaped with ^. Inside quotes
                            // it is left literal.
                            if ((nQuotes & 1) != 1) sb.Append("^");
                            sb.Append(arg[i]);
                            continue;
                        }
                        else
                        {
                            sb.Append(arg[i]);
                            if (arg[i] == '\\') lastQuote = 2;
                            else if (arg[i] == '"') lastQuote = 0;
                        }
                        continue;
                    case 2:
                        // after backslash   
                        break;
                }

                sb.Append(arg[i]);
                lastQuote = 1;
            }

            return sb.ToString();
        }
        /// <summary>
        /// Execute a utility & MIg needs raw string data from out streams.
        /// </summary>
        /// 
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
            string comSpec = Environment.GetEnvironmentVariable("COMSPEC");

            if (comSpec == null || comSpec.Length == 0)
                // this is it on NT/W2K/XP, if COMSPEC is not set
                comSpec = "cmd.exe";

            string cmdArg;
            // The whole command is wrapped in one extra pair of quotes, because cmd /c removes the
            // outer quotes.
            if (utilName.Length == 0)
                cmdArg = "/c \"" + escapeCmdLine(Arguments) + "\"";
            else
                cmdArg = "/c \"\"" + utilName + "\" " + escapeCmdLine(Arguments) + "\"";

            System.Diagnostics.Process p = new System.Diagnostics.Process();

            // Redirect the output stream of the child process.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            if (inputString != null)
                p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.FileName = comSpec;
            p.StartInfo.Arguments = cmdArg;
            p.StartInfo.CreateNoWindow = true;

            if (workingDirectory != null)
                p.StartInfo.WorkingDirectory = workingDirectory;
            else
                p.StartInfo.WorkingDirectory = System.Environment.SystemDirectory;

            if (envs != null)
            {
                foreach (string key in envs.Keys)
                    p.StartInfo.EnvironmentVariables[key] = (string)envs[key];
            }

            p.Start();

            if (inputString != null)
            {
                if (utf8Utility)
                {
                    System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                    byte[] buf = utf8.GetBytes(inputString);
                    p.StandardInput.BaseStream.Write(buf, 0, buf.Length);
                    // Stdin is closed after writing so that the child sees end of input.
                    p.StandardInput.Close();
                }
                else
                {
                    p.StandardInput.Write(inputString);
                    p.StandardInput.Close();
                }
            }
            // Do not wait for the child process to exit before
            // reading to the end of its redirected stream.

            ExecResult result = new ExecResult();
            string outputStr = string.Empty;
            string errorStr = string.Empty;

            // Stderr is read on a separate thread while stdout is read here, so neither pipe
            // can fill up and block the child.
            System.Threading.Thread errThread = new System.Threading.Thread(delegate()
            {
                if (utf8Utility)
                    errorStr = GetReaderString(p.StandardError);
                else
                    errorStr = p.StandardError.ReadToEnd();
            });
            errThread.Start();
            if (utf8Utility)
            {
                outputStr = GetReaderString(p.StandardOutput);
            }
            else
            {
                outputStr = p.StandardOutput.ReadToEnd();
            }
            errThread.Join();

            string outStr = outputStr;

            // The separator is added only when both streams carry non-blank text.
            if (!string.IsNullOrEmpty(errorStr) && !string.IsNullOrEmpty(errorStr.Trim())
                && !string.IsNullOrEmpty(outStr) && !string.IsNullOrEmpty(outStr.Trim()))
            {
                outStr += Environment.NewLine;
                outStr += "-----" + Environment.NewLine;
            }
            outStr += errorStr;

            result.OutputString = outStr;
            // ReadToEnd has already reached end of stream; wait for the process to exit
            // before reading ExitCode.
            p.WaitForExit();
            result.ExitCode = p.ExitCode;
            return result;
        }

        /// <summary>
        /// Reads raw bytes one at a time so they can be decoded as UTF-8 whatever the reader's
        /// encoding is.
        /// </summary>
        private static string GetReaderString(System.IO.StreamReader outputReader)
        {
            ArrayList bufList = new ArrayList();

            // read one byte from the input stream.
            while (true)
            {
                int b;
                b = outputReader.BaseStream.ReadByte();

                if (0 > b)
                    break;

                bufList.Add((byte)b);
            }
            // rebuild the array.
            byte[] buf = (byte[])bufList.ToArray(typeof(byte));

            System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
            string str = utf8.GetString(buf);

            return str;
        }

        /// <summary>
        /// Execute a utility with UTF-8 encoding is used for Input and Output streams.
        /// </summary>
        public static string execUtil(string utilName, string Arguments)
        {
            return execUtil(utilName, Arguments, null, null);
        }

        /// <summary>
        /// Execute a utility with UTF-8 encoding is used for Input and Output streams.
        /// </summary>
        public static string execUtil(string utilName, string Arguments, string inputString, Hashtable envs)
        {
            // Uses UTF-8 for input and output, and throws on any nonzero exit with the combined
            // output in the message.
            ExecResult res = execExtUtil(utilName, Arguments, inputString, envs, true);
            if (res.ExitCode != 0)
                throw new Exception("Error in execute ''" + utilName + "' " + Arguments + "':" + Environment.NewLine + Environment.NewLine + res.OutputString);
            return res.OutputString;
        }
    }
}
