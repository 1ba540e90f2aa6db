using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ixvarel;

namespace psadumpagent
{
	/// <summary>
	/// Runs the panel's mail backup program, PSAMailBackup.exe beside this library, on the
	/// mailboxes of an accounts XML (MailContentCommon): it saves their content into a dump file
	/// (only the files of an includes file, when given) or lists it. One run at a time: Start...,
	/// then WaitForTerminate.
	/// </summary>
	public static class PSAMailBackupRestoreStarter
	{
		public delegate void ErrorEventHandler(Exception ex);

		/// <summary>
		/// Raised when the program's output cannot be read.
		/// </summary>
		public static event ErrorEventHandler OnReadingStreamError;

		private static Process s_process;
		private static string s_taskName;
		private static string s_accountFile;
		private static readonly StringBuilder s_errors = new StringBuilder();

		public static void StartMailContentBackup(string taskName, string accounts, string logDir, string dumpFile, string includesFile)
		{
			start(taskName, accounts, logDir, "--dump-file=" + dumpFile, includesFile == null ? null : "--includes-file=" + includesFile);
		}

		public static void StartMailContentListing(string taskName, string accounts, string logDir, string listingFile)
		{
			start(taskName, accounts, logDir, "--listing-file=" + listingFile, null);
		}

		private static void start(string taskName, string accounts, string logDir, string output, string includes)
		{
			if (s_process != null)
				throw new BUException("The mail backup program is already running");
			s_taskName = taskName;
			s_accountFile = CommonEnv.GetTempFileName("mbrs-s-accounts");
			File.WriteAllText(s_accountFile, accounts);

			string program = Path.Combine(Path.GetDirectoryName(typeof(PSAMailBackupRestoreStarter).Assembly.Location), "PSAMailBackup.exe");
			string args = string.Join(" ", ExecUtils.escapeCmdArgument("--account-file=" + s_accountFile), ExecUtils.escapeCmdArgument(output),
				ExecUtils.escapeCmdArgument("--logpath=" + logDir), "--pid=" + Process.GetCurrentProcess().Id, "--formatoutput");
			if (includes != null)
				args += " " + ExecUtils.escapeCmdArgument(includes);
			// A .NET program starts under mono where there is no Windows.
			ProcessStartInfo info = Path.DirectorySeparatorChar == '/'
				? new ProcessStartInfo("mono", ExecUtils.escapeCmdArgument(program) + " " + args) : new ProcessStartInfo(program, args);
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			s_errors.Clear();
			s_process = Process.Start(info);
			s_process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (s_errors) s_errors.AppendLine(e.Data); };
			s_process.BeginErrorReadLine();
		}

		/// <summary>
		/// Passes the program's reports to the progress until it ends: each is "Type:name", its
		/// details on the next lines and a lone "." at its end ("." in them doubled); Warning and
		/// Error are shown, the rest go to the task's log. Throws BUException when it fails.
		/// </summary>
		public static void WaitForTerminate(ITaskProgress progress)
		{
			if (s_process == null)
				throw new BUException("The mail backup program has not been started");
			try
			{
				using (ITask task = progress.startTask(s_taskName))
				{
					try
					{
						for (string line; (line = s_process.StandardOutput.ReadLine()) != null; )
						{
							StringBuilder details = new StringBuilder();
							for (string next; (next = s_process.StandardOutput.ReadLine()) != null && next != "."; )
								details.AppendLine(next == ".." ? "." : next);
							string text = details.ToString().TrimEnd();
							if (line.StartsWith("Warning:"))
								progress.showWarning(line.Substring("Warning:".Length), text);
							else if (line.StartsWith("Error:"))
								progress.showError(line.Substring("Error:".Length), text);
							else
								task.addLog((line + Environment.NewLine + text).TrimEnd());
						}
					}
					catch (Exception ex)
					{
						if (OnReadingStreamError != null)
							OnReadingStreamError(ex);
					}
					s_process.WaitForExit();
					if (s_process.ExitCode != 0)
						throw new BUException(string.Format("{0} failed with exit code {1}: {2}", s_taskName, s_process.ExitCode, s_errors));
				}
			}
			finally
			{
				s_process.Dispose();
				s_process = null;
				FileUtils.TryDeleteFile(s_accountFile);
			}
		}
	}
}
