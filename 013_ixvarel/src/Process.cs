/*
 * Starts an external tool and keeps its System.Diagnostics.Process, so StandardInput and
 * StandardOutput hand out the redirected streams of that process. Start must run first, and a
 * stream is usable only when its Redirect flag was set in StartInfo.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ixvarel
{
    /// <summary>
    /// A tool started with its arguments given one by one; each is quoted as escapeCmdArgument
    /// does. The caller reads the redirected streams.
    /// </summary>
    internal class Process
    {
        internal class StartInfo
        {
            public string Command { get; set; }
            public IEnumerable<string> Arguments { get; set; }
            public bool RedirectStandardInput { get; set; }
            public bool RedirectStandardOutput { get; set; }
            public bool RedirectStandardError { get; set; }
        }

        private System.Diagnostics.Process m_process;

        public StreamWriter StandardInput
        {
            get { return m_process.StandardInput; }
        }

        public StreamReader StandardOutput
        {
            get { return m_process.StandardOutput; }
        }

        public void Start(StartInfo startInfo)
        {
            // Each backslash in Command becomes the platform's directory separator, and null
            // Arguments give an empty argument string; the escaped arguments are joined by single
            // spaces.
            var info = new System.Diagnostics.ProcessStartInfo(startInfo.Command.Replace('\\', Path.DirectorySeparatorChar),
                string.Join(" ", (startInfo.Arguments ?? new string[0]).Select(ExecUtils.escapeCmdArgument)));
            // Redirecting the standard streams requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = startInfo.RedirectStandardInput;
            info.RedirectStandardOutput = startInfo.RedirectStandardOutput;
            info.RedirectStandardError = startInfo.RedirectStandardError;
            m_process = System.Diagnostics.Process.Start(info);
        }
    }
}
