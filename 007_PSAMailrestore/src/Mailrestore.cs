/*
 * Restores mail from dump archives. It sets up the culture, directories and loggers from the
 * command line, reads a tab-separated list of archive paths, and gets the account XML from a file
 * or from the console. It then passes both to MailMigratorMng.RestoreMessages. The manager's
 * restore callback ends the previous account's task, flushing its registered errors and warnings,
 * and starts the next; the static m_restoredAccount holds the task that is open. A final null call
 * in a finally block closes the last task, and any exception ends the run with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ForeignMigratorCore;
using Logger = ForeignMigratorCore.Logger;
using PsaMailBackupRestoreCommon;
using MailMsgMigrMng;
using System.IO;

namespace PSAMailrestore
{
	internal class Mailrestore
	{
		[STAThread]
		private static int Main(string[] args)
		{
			try
			{
				// A fixed culture keeps number and date formatting independent of the machine's
				// regional settings.
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
				MigratorConfig.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
				AssemblyLoader.Init();

				CmdArgsParser cmd = new CmdArgsParser(args);
				// The log and session directories are set before Utils.InitLoggers runs, so they
				// are already known when the loggers are set up.
				if (cmd.Contains("--logpath"))
				{
					Utils.LogDirectory = cmd["--logpath"];
					MigratorConfig.SessionDirectory = cmd["--logpath"];
				}
				Utils.m_FormatOutput = cmd.Contains("--formatoutput");
				Utils.InitLoggers();

				Logger.Logger.Debug("PSAMailRestore started with command line arguments", String.Join(" ", args));
				Utils.LoadConfig();

				// Help is checked only after logging and configuration are in place. With no
				// arguments, or with -h or --help first, usage is printed and the exit code is -1.
				if (args.Length == 0 || cmd[0] == "-h" || cmd[0] == "--help")
				{
					usage();
					return -1;
				}
				// A bare --dump is rejected; only a list of archives given with --dump-files can
				// be restored.
				if (cmd.Contains("--dump") && !cmd.Contains("--dump-files"))
				{
					throw new MigratorException("PSAMailRestore utility doesn't support restore from extracted mail content. Only restore from mail dump archive is supported. Please specify --dump-files option to specify path to file with dumps list that should be used for restore.");
				}
				if (!cmd.Contains("--dump-files"))
				{
					throw new MigratorException("Name of file with dump files list is not specified. Please specify --dump-files option.");
				}

				string dumpFilesPath = Path.GetFullPath(cmd["--dump-files"]);
				Logger.Logger.Debug("File with dump files list", dumpFilesPath);
				if (!File.Exists(dumpFilesPath))
				{
					throw new MigratorException(String.Format("File with dump files list '{0}' does not exist.", dumpFilesPath));
				}
				
				// Maps each archive path to an optional second field, sorted by path. For example,
				// "a.dump\tX" gives key "a.dump" with value "X", and "b.dump" alone gives value
				// null. Fields after the second are ignored, and a repeated path makes Add throw,
				// which ends the run with -1.
				SortedDictionary<String, String> mapBackupUIDs = new SortedDictionary<string, string>();
				using (StreamReader reader = new StreamReader(dumpFilesPath))
				{
					String line;
					while ((line = reader.ReadLine()) != null)
					{
						// Only truly empty lines are skipped; a line of spaces becomes a key of
						// its own.
						if (line.Length == 0)
						{
							continue;
						}

						String[] data = line.Split('\t');
						if (1 == data.Length)
						{
							mapBackupUIDs.Add(data[0], null);
						}
						else if (1 < data.Length)
						{
							mapBackupUIDs.Add(data[0], data[1]);
						}
					}
				}

				
				if (cmd.Contains("--pid"))
				{
					// A non-numeric pid or a process that is not running throws here and ends the
					// run with -1.
					int pid = int.Parse(cmd["--pid"]);
					Process parentProcess = Process.GetProcessById(pid);
					parentProcess.EnableRaisingEvents = true;
					if (parentProcess != null)
						parentProcess.Exited += new EventHandler(parentProcess_Exited);
				}
				

				String accounts = null;
				if (cmd.Contains("--account-file"))
				{
					using (StreamReader reader = new StreamReader(cmd["--account-file"]))
					{
						accounts = reader.ReadToEnd();
					}
				}
				// Without --account-file, the account XML is read interactively from the console.
				if (accounts == null)
				{
					Utils.ReportLogError("Accounts are not given. Please enter valid accounts information manually:", null);
					accounts = Utils.ReadXmlFromConsole();
				}
				accounts = Utils.ConvertAccountInfo(accounts);

				MailMigratorMng mailMigratorMng = new MailMigratorMng();
				// The accounts are set only when ConvertAccountInfo returned a value; otherwise
				// the manager keeps its own state.
				if (accounts != null)
				{
					mailMigratorMng.SetMailAccounts(accounts);
				}
				mailMigratorMng.m_OnBackupMailAccountContentStart = backupMailAccountContentStart;
				mailMigratorMng.m_OnBackupMailAccountContentEnd = backupMailAccountContentEnd;
				// A restore reports each account as a task of its own, with the errors of the account.
				mailMigratorMng.m_OnRestoreMailAccountContent = restoreMailAccountContent;

				Logger.Logger.Debug("Restore started");
				try
				{
					// A configured provider of "IMAP4" (case-insensitive) is used as it is; any
					// other setting is replaced by the provider reported by
					// Utils.GetMailProviderInfoFromZalnotor.
					string mailProviderName = (0 == String.Compare(MailMigratorConfig.DefaultRestoreProvider, "IMAP4", true)) ?
					    MailMigratorConfig.DefaultRestoreProvider : Utils.GetMailProviderInfoFromZalnotor();
					Utils.SetMailProviderInfoFromZalnotor(mailProviderName);
					mailMigratorMng.RestoreMessages(mapBackupUIDs, mailProviderName);
					// Archives are deleted only after RestoreMessages returns; if it throws, the
					// finally block only ends the last account's task and logs, and every archive
					// stays on disk.
					if (cmd.Contains("--deletedumps"))
					{
						foreach (String backupUID in mapBackupUIDs.Keys)
						{
							try
							{
								Logger.Logger.Debug("delete dump file by user request", backupUID);
								File.Delete(backupUID);
							}
							catch (Exception exception)
							{
								Logger.Logger.Error(String.Format("Cannot delete dump file '{0}' [{1}].", backupUID, exception.Message), exception.ToString());
							}
						}
					}
				}
				finally
				{
					// The null account closes the task of the last restored account, even when
					// RestoreMessages threw.
					restoreMailAccountContent(mailMigratorMng, null);
					Logger.Logger.Debug("Restore finished");
				}

				// Environment.Exit ends the process with code 0 even if other foreground threads
				// are still running.
				Environment.Exit(0);
				return 0;
			}
			catch (Exception exception)
			{
				// Every failure, including bad arguments and unreadable files, is reported and
				// yields -1.
				Msc.HandleException(exception, false, true);
				Utils.ReportError(exception.Message, null);
				Utils.ReportLogError("Exit with error", null);
				return -1;
			}
		}

		/// <summary>
		/// Kills this process at once, so no finally blocks, task endings or archive deletions run
		/// afterwards.
		/// </summary>
		static private void parentProcess_Exited(object sender, EventArgs e)
		{
			Process myself = Process.GetCurrentProcess();
			myself.Kill();
		}

		private static void usage()
		{
			ConsoleWriteUTF8("Zalnotor mail content restore utility.\n");
			ConsoleWriteUTF8("Usage:\n");
			ConsoleWriteUTF8("\t --dump-files=<path_to_file>\t\t- Path to file with mail dump archives list\n");
			ConsoleWriteUTF8("\t[--logpath=<path_to_log>]\t- Path to store log files\n");
			ConsoleWriteUTF8("\t[--account-file=<path_to_file>]\t- Path to account file\n");
			ConsoleWriteUTF8(String.Empty);
		}

		/// <summary>
		/// Attached only while backupMailAccountContentEnd flushes registered errors. It forwards
		/// each one to Utils.ReportError with the message and the full exception text.
		/// </summary>
		static private void errorEventHandler(Object sender, Logger.ErrorEventArgs args)
		{
			Utils.ReportError(args.Error.Message, args.Error.ToString());
			args.Canceled = true;
		}

		static private void warningEventHandler(Object sender, Logger.ErrorEventArgs args)
		{
			Utils.ReportWarning(args.Error.Message, args.Error.ToString());
			args.Canceled = true;
		}

		/// <summary>
		/// Called as the restore of an account starts, and with null after the last: ends the task
		/// of the account before, reporting its errors, and starts the account's task.
		/// </summary>
		static private void restoreMailAccountContent(MailMigratorMng Sender, CMailAccount account)
		{
			if (m_restoredAccount != null)
				backupMailAccountContentEnd(Sender, m_restoredAccount);
			m_restoredAccount = account;
			if (account != null)
				backupMailAccountContentStart(Sender, account);
		}

		/// <summary>
		/// The account whose task is open, or null before the first account and after the final
		/// call.
		/// </summary>
		static private CMailAccount m_restoredAccount;

		static private void backupMailAccountContentStart(MailMigratorMng Sender, CMailAccount account)
		{
			Utils.StartTast("Restore of " + account.DisplayName);
		}

		static private void backupMailAccountContentEnd(MailMigratorMng Sender, CMailAccount account)
		{
			// The handlers are attached only for this flush, so errors registered during one
			// account's restore are reported under that account's task. Removing them in finally
			// means later calls do not add them twice.
			Logger.ErrorEventHandler errorHandler = errorEventHandler;
			Logger.ErrorEventHandler warningHandler = warningEventHandler;

			Logger.Logger.OnError += errorHandler;
			Logger.Logger.OnWarning += warningHandler;

			try
			{
				Logger.Logger.ProcessRegisteredErrors();
				Logger.Logger.ProcessRegisteredWarnings();
				Logger.Logger.CloseSession();
			}
			catch (Exception ex)
			{
				Logger.Logger.Error(ex.Message, ex.ToString());
			}
			finally
			{
				Logger.Logger.OnError -= errorHandler;
				Logger.Logger.OnWarning -= warningHandler;
			}

			// The task ends after the logger session is closed, even when the flush threw.
			Utils.EndTast("Restore of " + account.DisplayName);
		}

		private static void ConsoleWriteUTF8(string str)
		{
			// Console output goes through Utils.ReportNone rather than through Console directly.
			Utils.ReportNone(str);
		}
	}
}
