using System;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

using MailMsgMigrMng;
using ixvarel;
using PsaMailBackupRestoreCommon;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

using AssemblyLoader = ForeignMigratorCore.AssemblyLoader;
using FileUtils = ForeignMigratorCore.FileUtils;
using ErrorEventArgs = ForeignMigratorCore.Logger.ErrorEventArgs;
using ErrorEventHandler = ForeignMigratorCore.Logger.ErrorEventHandler;

namespace PSAMailbackup
{
    class MailBackup
    {
        #region Main

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                #region prepare

                // A fixed culture keeps number and date formatting independent of the machine's
                // regional settings.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                MigratorConfig.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
                AssemblyLoader.Init();

                CmdArgsParser cmdArgParser = new CmdArgsParser(args);
                // The log path must be set before InitLoggers so the loggers open files in that
                // directory.
                if (cmdArgParser.Contains("--logpath"))
                {
                    Utils.LogDirectory = cmdArgParser["--logpath"];
                    MigratorConfig.SessionDirectory = cmdArgParser["--logpath"];
                }
                Utils.m_FormatOutput = cmdArgParser.Contains("--formatoutput");
                Utils.InitLoggers();
                Logger.Debug("PSAMailBackup.exe started with command line arguments", string.Join(" ", args));

                Utils.LoadConfig();
                #endregion                

                // With no arguments the usage text is printed and the exit code is -1, the same as
                // a failure.
                if (args.Length == 0 || cmdArgParser[0] == "-h" || cmdArgParser[0] == "--help")
                {
                    usage();
                    return -1;
                }
                else if (!cmdArgParser.Contains("--dump-file") && !cmdArgParser.Contains("--dump") && !cmdArgParser.Contains("--listing-file"))
                    throw new MigratorException("Dump file name is not specified. Please specify --dump-file option.");

                string dumpFile = null;
                string attachmentsDumpFile = null;

                if (cmdArgParser.Contains("--dump-file"))
                {
                    dumpFile = Path.GetFullPath(cmdArgParser["--dump-file"]);
                }

                if (cmdArgParser.Contains("--attachments-dump-file"))
                {
                    attachmentsDumpFile = Path.GetFullPath(cmdArgParser["--attachments-dump-file"]);
                }

                // When the given parent process exits, this process kills itself rather than
                // running on unattended. Parse throws on a non-numeric value and GetProcessById
                // throws if no such process is running, which ends the run with -1.
                if (cmdArgParser.Contains("--pid"))
                {
                    int pid = Int32.Parse(cmdArgParser["--pid"]);
                    Process parentProcess = Process.GetProcessById(pid);
                    parentProcess.EnableRaisingEvents = true;
                    parentProcess.Exited += new EventHandler(parentProcess_Exited);
                }

                string accountInfo = null;
                if (cmdArgParser.Contains("--account-file"))
                {
                    using (StreamReader accountReader = new StreamReader(cmdArgParser["--account-file"]))
                    {
                        accountInfo = accountReader.ReadToEnd();
                    }
                }
                string provider = null;
                if (cmdArgParser.Contains("--provider"))
                {
                    provider = cmdArgParser["--provider"];
                }
                // Without an account file, the account XML is read from the console.
                if (accountInfo == null)
                {
                    Utils.ReportLogError("Accounts are not given. Please enter valid accounts information manually:", null);
                    accountInfo = Utils.ReadXmlFromConsole();
                }
                accountInfo = Utils.ConvertAccountInfo(accountInfo);

                string includesFile = null;
                if (cmdArgParser.Contains("--includes-file"))
                {
                    includesFile = cmdArgParser["--includes-file"];
                }

                string indexFile = null;
                if (cmdArgParser.Contains("--index-file"))
                {
                    indexFile = cmdArgParser["--index-file"];

                }
                #region Check Backup or Listing mode
                if (dumpFile != null)
                {
                    Backup(accountInfo, provider, dumpFile, attachmentsDumpFile, includesFile, indexFile);
                }
                else
                    if (cmdArgParser.Contains("--listing-file"))
                {
                    ListMailContent(accountInfo, provider, cmdArgParser["--listing-file"]);
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Every failure, including bad arguments, is reported and mapped to exit code -1.
                Msc.HandleException(ex, false, true);

                Utils.ReportError(ex.Message, null);
                Utils.ReportLogError("Exit with error", null);
                return -1;
            }

            return 0;
        }

        #endregion

        #region Backup

        static private void Backup(string accountInfo, string provider, string dumpFile, string attachmentsDumpFile, string includesFile, string indexFile)
        {
            MailMigratorMng mmng = new MailMigratorMng();
            mmng.SetMailAccounts(accountInfo);

            mmng.m_OnBackupMailAccountContentStart = backupMailAccountContentStart;
            mmng.m_OnBackupMailAccountContentEnd = backupMailAccountContentEnd;

            // The manager records skipped items in this temporary file; it is deleted in the
            // finally block even when the backup fails.
            string skippedFile = FileUtils.CreateTempFile("mb-skipped-files");
            mmng.SetSkippedFile(skippedFile);

            Logger.Debug("Backup started");
            try
            {
                // A default provider of IMAP4 (compared case-insensitively) is used as is;
                // otherwise the provider is looked up.
                if (provider == null)
                    provider = String.Compare(MailMigratorConfig.DefaultBackupProvider, "IMAP4", true) == 0 ? MailMigratorConfig.DefaultBackupProvider : Utils.GetMailProviderInfoFromZalnotor();

                Utils.SetMailProviderInfoFromZalnotor(provider);

                mmng.SetAttachmentsDumpFile(attachmentsDumpFile);
                mmng.SetIncludesFile(includesFile);
                mmng.BackupMessages(dumpFile, provider);
                
                // The index is filtered only after BackupMessages returns, because the skipped
                // file is complete only then.
                if (indexFile != null)
                    RemoveSkippedFilesFromBackupIndex(indexFile, skippedFile);
            }
            finally
            {
                FileUtils.TryDeleteFile(skippedFile);
                Logger.Debug("Backup finished");
            }
        }
        static private void RemoveSkippedFilesFromBackupIndex(string indexFile, string skippedFile)
        {
            // The full index is renamed aside first, so the filtered copy can be written under the
            // original name; the renamed copy is deleted afterwards whether or not filtering
            // succeeds, so a failure here leaves no index file under either name.
            string backupIndex2File = indexFile + ".full";
            File.Move(indexFile, backupIndex2File);

            try
            {
                Encoding ef = new UTF8Encoding(false);

                using (var f = File.OpenRead(backupIndex2File))
                using (GZipStream decompression = new GZipStream(f, CompressionMode.Decompress))
                using (StreamReader indexReader = new StreamReader(decompression, ef))
                using (StreamReader skippedReader = new StreamReader(skippedFile))
                using (var indexWriterFile = File.OpenWrite(indexFile))
                using (GZipStream indexWriter = new GZipStream(indexWriterFile, CompressionMode.Compress))
                {
                    // Both files are read once, in step: the skipped list must be in the same
                    // order as the index. Only the current mask is compared, and it advances only
                    // on a match, so a skipped entry out of order stops all later ones from being
                    // dropped.
                    string index_file_line;
                    string skipped_file_mask = skippedReader.ReadLine();
                    while ((index_file_line = indexReader.ReadLine()) != null)
                    {
                        // A null mask means the skipped list is used up; every remaining index
                        // line is then copied. An empty skipped file leaves the index unchanged
                        // apart from being recompressed.
                        if (skipped_file_mask != null && index_file_line.Contains(skipped_file_mask))
                        {
                            skipped_file_mask = skippedReader.ReadLine();
                            continue;
                        }
                        // Lines are rewritten with '\n' endings and UTF-8 without a byte order
                        // mark, whatever the original endings were.
                        byte[] outbuf = ef.GetBytes(index_file_line + '\n');
                        indexWriter.Write(outbuf, 0, outbuf.Length);
                    }
                }
            }
            finally
            {
                FileUtils.TryDeleteFile(backupIndex2File);
            }
        }
        #endregion

        #region Listing
        /// <summary>
        /// Listing mode: writes the account contents to the listing file without creating a dump;
        /// no skipped file or index is involved.
        /// </summary>
        static private void ListMailContent(string accountInfo, string provider, string listingFile)
        {
            MailMigratorMng mmng = new MailMigratorMng();
            mmng.SetMailAccounts(accountInfo);

            Logger.Debug("Listing started");
            try
            {
                if (provider == null)
                    provider = String.Compare(MailMigratorConfig.DefaultBackupProvider, "IMAP4", true) == 0 ? MailMigratorConfig.DefaultBackupProvider : Utils.GetMailProviderInfoFromZalnotor();

                Utils.SetMailProviderInfoFromZalnotor(provider);

                mmng.ListMessages(listingFile, provider);
            }
            finally
            {
                Logger.Debug("Listing finished");
            }
        }
        #endregion

        /// <summary>
        /// Kill ends the process at once, so finally blocks in progress do not run and the
        /// temporary skipped file may be left behind.
        /// </summary>
        static void parentProcess_Exited(object sender, EventArgs e)
        {
            Process.GetCurrentProcess().Kill();
        }

        #region Usage
        public static void usage()
        {
            ConsoleWriteUT8("Zalnotor mail content backup utility.\n");
            ConsoleWriteUT8("Usage:\n");
            ConsoleWriteUT8("\t --dump-file=<path_to_dump_file>\t\t- Path to store mail messages\n");
            ConsoleWriteUT8("\t[--attachments-dump-file=<path_to_attaches_file>]\t\t- Path to store attachments of automatic responses\n");
            ConsoleWriteUT8("\t[--logpath=<path_to_log>]\t- Path to store log files\n");
            ConsoleWriteUT8("\t[--account-file=<path_to_file>]\t- Path to account file\n");
            ConsoleWriteUT8(String.Empty);
        }
        #endregion

        #region ErrorsHandling
        /// <summary>
        /// Setting Canceled marks the error as handled here after reporting it.
        /// </summary>
        static private void errorEventHandler(object sender, ErrorEventArgs args)
        {
            Utils.ReportError(args.Error.Message, args.Error.ToString());
            args.Canceled = true;
        }

        static private void warningEventHandler(object sender, ErrorEventArgs args)
        {
            Utils.ReportWarning(args.Error.Message, args.Error.ToString());
            args.Canceled = true;
        }
        #endregion

        #region backupMailAccountContent
        static private void backupMailAccountContentStart(MailMigratorMng Sender, CMailAccount account)
        {
            Utils.StartTast("Backup of " + account.DisplayName);
        }

        /// <summary>
        /// The handlers are attached only while this account's registered errors and warnings are
        /// flushed, so they are reported under this account's task before it is closed.
        /// </summary>
        static private void backupMailAccountContentEnd(MailMigratorMng Sender, CMailAccount account)
        {
            Logger.OnError += new ErrorEventHandler(errorEventHandler);
            Logger.OnWarning += new ErrorEventHandler(warningEventHandler);
            try
            {
                Logger.ProcessRegisteredErrors();
                Logger.ProcessRegisteredWarnings();
                Logger.CloseSession();
            }
            catch (Exception ex)
            {
                // A failure while flushing the log is only logged, so one account's logging
                // problem does not stop the backup of the rest.
                Logger.Error(ex.Message, ex.ToString());
            }
            finally
            {
                // Detaching is required: otherwise each later account would add another handler
                // and report every error once per previous account.
                Logger.OnError -= new ErrorEventHandler(errorEventHandler);
                Logger.OnWarning -= new ErrorEventHandler(warningEventHandler);
            }
            Utils.EndTast("Backup of " + account.DisplayName);
        }
        #endregion    

        /// <summary>
        /// Output on the screen in UTF8 character set
        /// </summary>
        /// <param name="str">text to output</param>
        public static void ConsoleWriteUT8(String str)
        {
            Utils.ReportNone(str);
        }
    }
}
