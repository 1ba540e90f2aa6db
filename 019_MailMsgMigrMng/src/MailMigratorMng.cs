/*
 * Drives mail migration between account lists, backup dump files and pluggable mail server
 * providers. Backup walks the configured accounts, picks a provider for each (either named, or
 * found by probing the loaded providers) and streams its messages into a dump writer, optionally
 * filtered by an includes file and logging skipped items. Restore reads one or more dump files
 * account by account, maps each dumped account onto the configured list, and restores messages
 * through the chosen provider or, in smart mode, through a cached IMAP provider first. When smart
 * restore is off, a second pass merges all dump files by account to collect per-message flags and
 * register them with the provider that restored that account. Each provider that did work is
 * remembered in a shared list and closed at the end of the backup or restore.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using ixvarel;
using ForeignMigratorCore;
using FileUtils = ForeignMigratorCore.FileUtils;
using NameRules = ForeignMigratorCore.NameRules;

namespace MailMsgMigrMng
{
    /// <summary>
    /// The account list, includes file and skipped file are set through the public setters before
    /// BackupMessages or RestoreMessages runs; RestoreMessages overwrites the includes file once
    /// per dump file.
    /// </summary>
    public class MailMigratorMng
    {
        /// <summary>
        /// Optional callbacks, each invoked with this instance and the current account; a null
        /// value simply skips the call.
        /// </summary>
        public OnRestoreMailAccountContent m_OnRestoreMailAccountContent;
        public OnBackupMailAccountContentStart m_OnBackupMailAccountContentStart;
        public OnBackupMailAccountContentEnd m_OnBackupMailAccountContentEnd;
        /// <summary>
        /// Handed, together with the dump file path, to MailBackupFileContentWriter by
        /// BackupMessages, and kept as set across calls.
        /// </summary>
        private string m_attachmentsDumpFile;
        /// <summary>
        /// During backup this file is opened and handed to providers as a reader; during restore it
        /// is loaded line by line into m_includeList.
        /// </summary>
        private string m_includesFile;
        /// <summary>
        /// Three states: null means not loaded yet, an instance without a value means loading
        /// failed so every message is included, and a value holds the exact body paths to include.
        /// </summary>
        private Optional<HashSet<string>> m_includeList;
        /// <summary>
        /// When set, backup opens it with a StreamWriter, which overwrites any existing file,
        /// passes the writer to each provider and closes it before EndDump.
        /// </summary>
        private string m_skippedFile;

        /// <summary>
        /// Providers that took part in the current operation; addUsedProviders keeps it free of
        /// duplicates and closeUsedProviders closes and empties it.
        /// </summary>
        private ArrayList m_usedProviders = new ArrayList();
        /// <summary>
        /// Created on the first smart-restore attempt and then reused for every later message and
        /// account handled by this instance.
        /// </summary>
        private MailSrvProvider m_imapProvider;

        /// <summary>
        /// Reloads the static provider registry, which SetMailProviderParameters and every provider
        /// lookup below read from.
        /// </summary>
        public static void ReloadProviders()
        {
            MailSrvProvider.LoadMailProviders(null, true);
        }

        private CAccountMng m_accountMng = new CAccountMng();
        public void Clear()
        {
            m_accountMng.Clear();
        }
        public void AddMailAccount(string Name, string Password, string DomainName)
        {
            m_accountMng.Add(Name, Password, DomainName);
        }

        /// <summary>
        /// A null argument empties the account list instead of loading; otherwise the XML is loaded
        /// and the list sorted before any backup or restore walks it by index.
        /// </summary>
        public void SetMailAccounts(string AccountsXml)
        {
            if (AccountsXml == null)
            {
                m_accountMng.Clear();
                return;
            }
            m_accountMng.LoadFrom(AccountsXml);
            m_accountMng.Sort();
        }

        public void SetAttachmentsDumpFile(string attachmentsDumpFile)
        {
            m_attachmentsDumpFile = attachmentsDumpFile;
        }

        /// <summary>
        /// Dropping the loaded list forces IsMessageInIncludeList to reread from the new path on
        /// its next call.
        /// </summary>
        public void SetIncludesFile(string includesFiles)
        {
            m_includesFile = includesFiles;
            m_includeList = null;
        }

        public void SetSkippedFile(string skippedFile)
        {
            m_skippedFile = skippedFile;
        }
        
        /// <summary>
        /// Static, so the parameters apply to the shared provider registered under that name; an
        /// unknown name is logged as an error and reported by returning false.
        /// </summary>
        public static bool SetMailProviderParameters(string ProviderName, string[] ParameterNames, string[] ParameterValues)
        {
            MailSrvProvider provider = MailSrvProvider.GetProvider(ProviderName, false);
            if (provider != null)
            {
                provider.LoadParameters(ParameterNames, ParameterValues);
                return true;
            }
            else
            {
                MailLogger.Error(string.Format("Cannot SetMailProviderParameters. Unknown provider '{0}'.", ProviderName));
                return false;
            }
        }

        /// <summary>
        /// A null or empty array keeps every domain; otherwise each domain whose name matches none
        /// of the given names, compared case-insensitively, has its accounts removed from the
        /// account list.
        /// </summary>
        public void SelectDomains(string[] Domains)
        {
            if ((Domains != null) && (Domains.Length > 0))
            {
                DomainInfo[] domainList = m_accountMng.GetDomainList();
                foreach(DomainInfo mainDomain in domainList)
                {
                    bool bReadyToExclude = true;
                    foreach (string curentDomainName in Domains)
                        if (string.Compare(curentDomainName, mainDomain.DomainName, true) == 0)
                        {
                            bReadyToExclude = false;
                            break;
                        }
                    if (bReadyToExclude)
                    {
                        MailLogger.Debug(
                            string.Format("Domain '{0}' does not selected for migraion. Excluded.", mainDomain.DomainName));
                        for (int i = 0; i < mainDomain.Count; i++)
                            m_accountMng.Remove(mainDomain[i]);
                    }
                }
            }
        }

        /// <summary>
        /// getProviderByIdString throws for an unknown ID, while a known provider that is
        /// unavailable or cannot back up only logs, and no listing is produced.
        /// </summary>
        public void ListMessages(string listingFile, string ProviderIdString)
        {
            MailSrvProvider provider = getProviderByIdString(ProviderIdString);
            if (provider.Available)
            {
                if (provider.CanBackupMessages)
                    provider.ListMessages(m_accountMng, listingFile);
                else
                    MailLogger.Debug(string.Format("Provider '{0}' cannot list mail messages.", ProviderIdString));
            }
            else
                MailLogger.Warning(string.Format("Provider '{0}' is not available. Cannot list messages.", ProviderIdString));
        }

        /// <summary>
        /// Each call builds a fresh writer over the dump file and the attachments dump file set
        /// earlier, then backs up every account in the current list.
        /// </summary>
        public void BackupMessages(string dumpFile, string ProviderIdString)
        {
            MailBackupWriter writer = new MailBackupWriter(new MailBackupFileContentWriter(dumpFile, m_attachmentsDumpFile));
            doBackupMessages(writer, m_accountMng, ProviderIdString);
        }

        /// <summary>
        /// Keys are dump file paths and values their includes file paths; the sorted keys fix the
        /// order in which dump files are restored.
        /// </summary>
        public void RestoreMessages(SortedDictionary<string, string> dumpFiles, string ProviderIdString)
        {
            if(m_accountMng.Count > 0)
                MailLogger.Admin(Translator.Format("RESTORE_FOR_ACCOUNTS_STARTED", m_accountMng.Count));
            else
                MailLogger.Admin(Translator.GetString("RESTORE_ACCOUNT_FROM_RESTORE_STARTED"));

            // foundUsers collects configured accounts seen in any dump, processedUsers maps each
            // attempted account to the account and provider used, and failedUsers holds accounts
            // whose restore threw; all three are shared across every dump file.
            HashSet<CMailAccount> foundUsers = new HashSet<CMailAccount>();
            Dictionary<CMailAccount, Tuple<CMailAccount, MailSrvProvider>> processedUsers = new Dictionary<CMailAccount, Tuple<CMailAccount, MailSrvProvider>>();
            HashSet<CMailAccount> failedUsers = new HashSet<CMailAccount>();

            try
            {
                // Starts the run with an empty set of used providers; they stay open until the
                // finally block, after the flag pass below has used them.
                m_usedProviders = new ArrayList();
                foreach (var dumpFile in dumpFiles)
                {
                    // Points the include filter at this dump's includes file and drops any list
                    // loaded for the previous file.
                    SetIncludesFile(dumpFile.Value);
                    var mailBackupReader = new MailBackupReader(dumpFile.Key);
                    doRestoreMessages(mailBackupReader, m_accountMng, ProviderIdString, foundUsers, processedUsers, failedUsers);
                }

                // The flag pass reopens every dump file with fresh readers, since each first-pass
                // reader was ended inside doRestoreMessages.
                if (!MailMigratorConfig.SmartRestore)
                {
                    SortedSet<MailBackupReader> mailBackupReaders = new SortedSet<MailBackupReader>();
                    foreach (var dumpFile in dumpFiles)
                    {
                        var mailBackupReader = new MailBackupReader(dumpFile.Key);
                        mailBackupReader.BeginRestore();
                        mailBackupReaders.Add(mailBackupReader);
                    }

                    // Holds each pending account with the readers currently positioned on it;
                    // GetNextMailAccount advances it as a merge over the readers.
                    var mailAccounts = new SortedList<CMailAccount, SortedSet<MailBackupReader>>();
                    CMailAccount nextMailAccount;
                    // The loop ends when GetNextMailAccount returns null, which happens once no
                    // reader has an account left, and immediately when there are no dump files.
                    while ((nextMailAccount = GetNextMailAccount(mailAccounts, mailBackupReaders)) != null)
                    {
                        // Only accounts attempted in the first pass get flags, and only when a
                        // provider was resolved for them; flags from every dump file holding the
                        // account are merged first.
                        if (processedUsers.ContainsKey(nextMailAccount))
                        {
                            MailSrvProvider provider = processedUsers[nextMailAccount].Item2;
                            if (provider != null)
                            {
                                try
                                {
                                    var messagesFlags = GetMessagesFlags(mailAccounts[nextMailAccount]);
                                    provider.RegisterRestoredMessages(processedUsers[nextMailAccount].Item1, messagesFlags);
                                }
                                catch (Exception e)
                                {
                                    // A failure here marks the account failed, so the final
                                    // summary counts it even if its messages were restored.
                                    MailLogger.HandleException(e, false, true);
                                    failedUsers.Add(nextMailAccount);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                closeUsedProviders();
            }

            // Reports configured accounts that no dump file contained. For example, with three
            // configured accounts and dumps holding only two of them, foundUsers has two entries
            // and one RESTORE_ACCOUNT_NOT_FOUND line is logged; being a set, foundUsers counts an
            // account found in several dumps once.
            if ((m_accountMng.Count > 0) && (foundUsers.Count != m_accountMng.Count))
            {
                for (int i = 0; i < m_accountMng.Count; i++)
                {
                    if (!foundUsers.Contains(m_accountMng[i]))
                    {
                        MailLogger.Admin(Translator.Format("RESTORE_ACCOUNT_NOT_FOUND", m_accountMng[i].DisplayName));
                    }
                }
            }

            // processedUsers has one entry per attempted account across all files, so the summary
            // compares failed accounts with attempted ones.
            if(failedUsers.Count != 0)
                MailLogger.Admin(Translator.Format("ERR_RESTORE_ACCOUNTS_HAS_ERRORS", failedUsers.Count, processedUsers.Count));
            else
                MailLogger.Admin(Translator.Format("RESTORE_FINISHED", processedUsers.Count));
        }

        /// <summary>
        /// Returns a generated temporary file name under Config.DumpTempDir that starts with the
        /// given prefix.
        /// </summary>
        public static string CreateTempFile(string prefix)
        {
            return FileUtils.generateTempFileName(Config.DumpTempDir, prefix);
        }

        #region private methods
        /// <summary>
        /// Runs BeginDump, then each account in list order, then EndDump in a finally, so the dump
        /// is ended even if an account aborts the loop.
        /// </summary>
        protected void doBackupMessages(MailBackupWriter dumper, CAccountMng AccountMng, string ProviderIdString)
        {
            int nErrors = 0;
            try
            {
                MailLogger.Admin(Translator.Format("MAIL_ACCOUNTS_DUMP_STARTED", AccountMng.Count));
                dumper.BeginDump();
                // Opened after BeginDump and closed before EndDump in the inner finally.
                var skippedWriter = (m_skippedFile != null) ? new StreamWriter(m_skippedFile) : null;

                try
                {
                    // If the includes file cannot be opened the reader stays null and providers
                    // receive no filter.
                    StreamReader streamIncludes = null;
                    if (m_includesFile != null)
                    {
                        try
                        {
                            streamIncludes = new StreamReader(m_includesFile, Encoding.UTF8);
                        }
                        catch (Exception ex)
                        {
                            MailLogger.Info(string.Format("Unable to read includes file '{0}', all email messages will be restored: {1}", m_includesFile, ex.Message));
                        }
                    }

                    for (int i = 0; i < AccountMng.Count; i++)
                    {
                        // The start and end callbacks bracket each account; the end callback still
                        // runs after a recoverable failure but not after a fatal one, which breaks
                        // first.
                        if (m_OnBackupMailAccountContentStart != null)
                            m_OnBackupMailAccountContentStart(this, AccountMng[i]);

                        try
                        {
                            // Checked before each account so a user break stops the run between
                            // accounts; CanContinueDump treats the resulting exception as
                            // non-continuable.
                            MailSrvProvider.CheckBreak();
                            doDumpAccount(dumper, AccountMng[i], ProviderIdString, streamIncludes, skippedWriter);
                        }
                        catch (Exception exAccount)
                        {
                            nErrors++;
                            // Only user break and fatal provider exceptions stop the loop; any
                            // other failure, such as no provider found, is counted and the next
                            // account is tried.
                            if (!CanContinueDump(exAccount))
                            {
                                MailLogger.Admin(Translator.GetString("ERR_CANNOT_CONTINUE_BACKUP"), exAccount.Message);
                                MailLogger.Warning(exAccount.Message);
                                MailLogger.Debug(exAccount.ToString());
                                // Makes nErrors equal to the account count so the summary reports
                                // every account as failed. For example, with 10 accounts and a
                                // fatal error on the fourth after no earlier errors, nErrors is 1,
                                // then 1 + (10 - 1) gives 10.
                                nErrors += (AccountMng.Count - nErrors);
                                break;
                            }
                            else
                            {
                                MailLogger.Warning(Translator.Format("ERR_LOADING_MESSAGES", AccountMng[i].UserName, exAccount.Message));
                                MailLogger.Debug(exAccount.ToString());
                            }
                        }
                        if (m_OnBackupMailAccountContentEnd != null)
                            m_OnBackupMailAccountContentEnd(this, AccountMng[i]);
                    }
                }
                finally
                {
                    if (skippedWriter != null)
                    {
                        skippedWriter.Close();
                    }
                    dumper.EndDump();
                }
            }
            finally
            {
                MailLogger.Admin(Translator.GetString("MAIL_ACCOUNTS_DUMP_FINISHED"));
                // Runs after EndDump, so providers are closed only once the dump is complete.
                closeUsedProviders();
            }

            if (nErrors > 0)
                MailLogger.Admin(Translator.Format("ERR_MAIL_MIGRATION_HAS_ERRORS", nErrors, AccountMng.Count));
        }

        /// <summary>
        /// BeginDumpAccount and EndDumpAccount always pair up, so every account passed in is
        /// bracketed in the writer even when an early return skips it.
        /// </summary>
        protected void doDumpAccount(MailBackupWriter dumper, CMailAccount MailAccount, string ProviderIdString, StreamReader includes, StreamWriter skipped)
        {
            dumper.BeginDumpAccount(MailAccount);
            try
            {
                if (!MailBackup.CanProcessAccount(MailAccount))
                {
                    MailLogger.Debug(string.Format("Cannot process mail account {0}.", MailAccount.DisplayName));
                    return;
                }

                // An account whose domain name NameRules rejects is left empty with only a
                // warning, not an error.
                if (!NameRules.IsCorrectDomainName(MailAccount.DomainName))
                {
                    MailLogger.Warning(string.Format("Cannot backup mail account {0}. Domain name is invalid for Zalnotor.",
                        MailAccount.DisplayName));
                    return;
                }

                if (!MailMigratorConfig.SkipBackupMailMessages)
                {
                    // An explicit provider ID bypasses probing; an unavailable or non-backup
                    // provider only logs, leaving the account without messages and without an
                    // error.
                    if (!string.IsNullOrEmpty(ProviderIdString))
                    {
                        MailSrvProvider provider = getProviderByIdString(ProviderIdString);
                        if (provider.Available)
                        {
                            if (provider.CanBackupMessages)
                            {
                                provider.BackupMessages(MailAccount, dumper, includes, skipped);
                                addUsedProviders(provider);
                            }
                            else
                                MailLogger.Debug(string.Format("Provider '{0}' cannot back up mail messages.", ProviderIdString));
                        }
                        else
                            MailLogger.Warning(string.Format("Provider '{0}' is not available. Cannot backup messages.", ProviderIdString));
                    }
                    else
                    {
                        // Without an ID, the first pass uses the first available provider that can
                        // check accounts and confirms this one; exceptions thrown by CheckAccount
                        // or BackupMessages here propagate to doBackupMessages.
                        bool bFindServer = false;
                        for (int i = 0; i < MailSrvProvider.ProvidersCount && !bFindServer; i++)
                        {
                            MailSrvProvider provider = MailSrvProvider.GetProvider(i, true);       //Get available mail provider
                            if ((provider != null) && provider.CanBackupMessages
                                && provider.CanCheckAccount && provider.CheckAccount(MailAccount))
                            {
                                provider.BackupMessages(MailAccount, dumper, includes, skipped);
                                addUsedProviders(provider);
                                bFindServer = true;
                            }
                        }

                        if (!bFindServer)
                        {
                            // The second pass tries providers that cannot check accounts, in
                            // registry order; a failed attempt is logged and the next provider is
                            // tried.
                            for (var i = 0; i < MailSrvProvider.ProvidersCount && !bFindServer; ++i)
                            {
                                MailSrvProvider provider = MailSrvProvider.GetProvider(i, true);
                                if ((provider != null)
                                    && !provider.CanCheckAccount && provider.CanBackupMessages)
                                    try
                                    {
                                        provider.BackupMessages(MailAccount, dumper, includes, skipped);
                                        addUsedProviders(provider);
                                        bFindServer = true;
                                    }
                                    catch (Exception e)
                                    {
                                        MailLogger.Warning(string.Format("Try backup on {0} provider failed", provider.DisplayName), e.Message);
                                    }
                            }
                        }

                        // Raised when neither pass succeeded; doBackupMessages counts it as an
                        // error for this account.
                        if (!bFindServer)
                        {
                            throw new MailSrvProviderAccounException(
                                string.Format("Cannot backup account {0}. Provider not found!", MailAccount.DisplayName));
                        }
                    }
                }
                else
                {
                    MailLogger.Debug("Backup of messages is skipped by configuration value");
                }
            }
            finally
            {
                dumper.EndDumpAccount();
            }
        }

        /// <summary>
        /// Reads one dump file account by account; a failure in one account is recorded in
        /// failedUsers and, unless it is a user break, the next account is read.
        /// </summary>
        protected void doRestoreMessages(MailBackupReader mailBackupReader, CAccountMng AccountMng, string ProviderIdString,
            HashSet<CMailAccount> foundUsers, Dictionary<CMailAccount, Tuple<CMailAccount, MailSrvProvider>> processedUsers, HashSet<CMailAccount> failedUsers)
        {
            mailBackupReader.BeginRestore();

            try
            {
                CMailAccount MailAccount;
                while ((MailAccount = mailBackupReader.NextAccount()) != null)
                {
                    MailSrvProvider.CheckBreak();
                    // An empty configured list means every account in the dump is restored with
                    // its dumped details; otherwise only accounts equal to a configured one are
                    // restored.
                    if (AccountMng.Count > 0)
                    {
                        bool bMailAccountFound = false;
                        for (int i = 0; i < AccountMng.Count; i++)
                        {
                            if (AccountMng[i].Equals(MailAccount))
                            {
                                // set name, password and domain names from external xml file.
                                MailAccount = AccountMng[i];
                                bMailAccountFound = true;
                                foundUsers.Add(MailAccount);
                                break;
                            }
                        }
                        if (!bMailAccountFound)
                            MailAccount = null;     //Account for restoring was not found in dump. Skip it.
                    }

                    if (MailAccount != null && !MailBackup.CanProcessAccount(MailAccount))
                    {
                        MailLogger.Debug(string.Format("Cannot process account {0}", MailAccount.DisplayName));
                        MailAccount = null;
                    }

                    if (MailAccount != null)
                    {
                        MailLogger.Admin(Translator.Format("RESTORE_ACCOUNT_STARTED", MailAccount.DisplayName));
                        try	//try to restore messages
                        {
                            doRestoreAccountMessages(mailBackupReader, MailAccount, ProviderIdString, processedUsers);
                        }
                        catch (Exception ex)
                        {
                            failedUsers.Add(MailAccount);
                            MailLogger.HandleException(ex, false, true);
                            MailLogger.RegisterError(ex);
                            // Passing null skips the provider veto, so only a user break ends this
                            // dump file; RestoreMessages still goes on to the next file.
                            if (!canContinueRestore(null, ex))
                            {
                                MailLogger.Admin(Translator.GetString("ERR_CANNOT_CONTINUE_RESTORE"), ex.Message);
                                break;
                            }
                        }
                        // Logged for failed accounts too, after their failure has been recorded.
                        MailLogger.Admin(Translator.Format("RESTORE_ACCOUNT_FINISHED", MailAccount.DisplayName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside a single account's restore, such as from reading the next
                // account, are logged and swallowed so the remaining dump files are still
                // processed.
                MailLogger.HandleException(ex, false, true);
                MailLogger.Warning("CMailRestoreMng::RestoreAccountsMessages", ex.Message);
            }
            finally
            {
                // Always ends the reader, including when a user break left the loop.
                mailBackupReader.EndRestore();
            }
        }

        /// <summary>
        /// Resolves a provider, restores each included message of the reader's current account,
        /// records the account in processedUsers, and throws MigratorException when any message
        /// failed so the caller marks the account failed.
        /// </summary>
        protected void doRestoreAccountMessages(MailBackupReader mailBackupReader, CMailAccount MailAccount, string ProviderIdString,
            Dictionary<CMailAccount, Tuple<CMailAccount, MailSrvProvider>> processedUsers)
        {
            if (!MailBackup.CanProcessAccount(MailAccount))
            {
                MailLogger.Debug(string.Format("Cannot process account {0}", MailAccount.DisplayName));
                return;
            }
            if (m_OnRestoreMailAccountContent != null)
                m_OnRestoreMailAccountContent(this, MailAccount);

            MailSrvProvider provider = null;

            // A named provider must be available and able to restore, otherwise the whole account
            // fails before any message is read.
            if (!string.IsNullOrEmpty(ProviderIdString))
            {
                provider = getProviderByIdString(ProviderIdString);
                if (!provider.Available)
                    throw new MailSrvProviderServerException(string.Format("Provider '{0}' is not available. Cannot restore messages.",
                        ProviderIdString));
                if (!provider.CanRestoreMessages)
                    throw new MailSrvProviderServerException(string.Format("Provider '{0}' cannot restore messages!",
                        ProviderIdString));
            }
            else
            {
                // Without an ID, takes the first provider that confirms the account; if none does,
                // provider stays null and is chosen per message below.
                for (var i = 0; i < MailSrvProvider.ProvidersCount; ++i)
                {
                    provider = MailSrvProvider.GetProvider(i, true);
                    if (provider != null && provider.CanCheckAccount && provider.CheckAccount(MailAccount))
                        break;
                    provider = null;
                }
            }

            MailMessage message;
            int nMessageCount = 0;
            int nErrors = 0;

            // Smart restore is skipped when the resolved provider is the IMAP4 one; the flag is
            // also set below to stop further IMAP attempts for this account.
            bool ismprovederImap = (provider != null) && (provider.IdString == "IMAP4");
            try
            {
                while ((message = mailBackupReader.NextMessage()) != null)
                {
                    MailSrvProvider.CheckBreak();
                    // Messages whose body path is not in the includes list are still consumed from
                    // the reader but are neither restored nor counted.
                    if (IsMessageInIncludeList(message.BodyPath))
                    {
                        MailSrvProvider.CheckBreak();
                        if (MailMigratorConfig.SmartRestore && !ismprovederImap)
                        {
                            try
                            {
                                // On success the message is done and is not counted in
                                // nMessageCount; when the IMAP provider is missing or not
                                // installed it returns false and smart restore is switched off for
                                // the rest of this account.
                                if (restoreUsingImap(MailAccount, message, mailBackupReader))
                                    continue;
                                ismprovederImap = true;
                            }
                            catch (Exception ex)
                            {
                                MailLogger.IgnoreError(ex);
                                // Connection and account errors switch IMAP off for this account;
                                // any other error falls through to the normal provider for this
                                // message only, and IMAP is tried again on the next one.
                                if ((ex is MailSrvProviderConnectException) ||
                                    (ex is MailSrvProviderAccounException))
                                {
                                    ismprovederImap = true;
                                }
                            }
                        }

                        nMessageCount++;
                        try
                        {
                            MailLogger.Info(string.Format("Restore message {0} for account {1} has started", nMessageCount, MailAccount.DisplayName));
                            // Fallback for accounts no provider confirmed: providers that cannot
                            // check accounts are tried in order, and the first that restores a
                            // message stays in provider, so later messages of the account go
                            // straight to it.
                            if (provider == null)
                            {
                                bool bFindProvider = false;
                                for (int i = 0; i < MailSrvProvider.ProvidersCount && !bFindProvider; i++)
                                {
                                    provider = MailSrvProvider.GetProvider(i, true);
                                    if ((provider != null) && !provider.CanCheckAccount)
                                        try
                                        {
                                            provider.RestoreMessage(MailAccount, message, mailBackupReader);
                                            bFindProvider = true;
                                        }
                                        catch (Exception e)
                                        {
                                            MailLogger.Warning(string.Format("Try restore on {0} provider failed", provider.DisplayName), e.Message);
                                            provider = null;
                                        }
                                    else
                                        provider = null;
                                }
                                // If every candidate failed, provider is null again and this
                                // exception reaches the catch below with no provider to consult.
                                if (!bFindProvider)
                                    throw new MailSrvProviderAccounException(
                                        string.Format("Cannot restore account {0}. Provider not found!", MailAccount.DisplayName));
                            }
                            else
                                provider.RestoreMessage(MailAccount, message, mailBackupReader);
                            MailLogger.Info(string.Format("Restore message {0} for account {1} has finished", nMessageCount, MailAccount.DisplayName));
                        }
                        catch (Exception exMessage)
                        {
                            MailLogger.HandleException(exMessage, false, true);
                            MailLogger.Info(string.Format("Message {0} from account {1} has errors", 
                                nMessageCount, MailAccount.DisplayName));
                            nErrors++;
                            // A non-continuable error is rethrown to the outer catch, which
                            // rethrows it again; a continuable account error stops this account
                            // while keeping its error count.
                            if (!canContinueRestore(provider, exMessage))
                                throw;
                            else if (exMessage is MailSrvProviderAccounException)
                            {
                                MailLogger.Admin(Translator.Format("ERR_CANNOT_CONTINUE_RESTORE_ACCOUNT", MailAccount.DisplayName),
                                    exMessage.Message);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Continuable errors from outside the per-message block, such as from NextMessage,
                // count as a single error and end this account's messages.
                if (!canContinueRestore(provider, e))
                    throw;

                MailLogger.HandleException(e, false, true);
                MailLogger.Info(string.Format("Cannot restore messages (from {0}) for account {1}", nMessageCount, MailAccount.DisplayName));
                nErrors++;
            }
            finally
            {
                // Runs on success and on rethrow alike, so the flag pass sees every attempted
                // account, possibly with a null provider; when an account appears in several dump
                // files the first recorded provider is kept.
                if(!processedUsers.ContainsKey(MailAccount))
                    processedUsers.Add(MailAccount, new Tuple<CMailAccount, MailSrvProvider>(MailAccount, provider));

                // In smart mode providers are not added here and so are not closed by
                // closeUsedProviders.
                if(!MailMigratorConfig.SmartRestore)
                {
                    if (provider != null)
                        addUsedProviders(provider);
                }
            }

            // Turning the count into an exception is how doRestoreMessages learns the account had
            // failures and adds it to failedUsers.
            if (nErrors > 0)
            {
                MailLogger.Admin(Translator.Format("ERR_RESTORE_ACCOUNT_HAS_ERRORS", MailAccount.DisplayName, nErrors));
                throw new MigratorException(Translator.Format("ERR_RESTORE_ACCOUNT_HAS_ERRORS", MailAccount.DisplayName, nErrors));
            }
        }

        /// <summary>
        /// Returns false without trying when the IMAP provider could not be created or is not
        /// installed; errors from RestoreMessage propagate to the caller.
        /// </summary>
        private bool restoreUsingImap(CMailAccount MailAccount, MailMessage message, MailBackupReader mailBackupReader)
        {
            if (m_imapProvider == null)
                m_imapProvider = MailSrvProvider.CreateIMAPProvider();

            if (m_imapProvider != null && m_imapProvider.Installed)
            {
                m_imapProvider.RestoreMessage(MailAccount, message, mailBackupReader);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops restore when the provider vetoes the error or the user asked to break; everything
        /// else is continuable.
        /// </summary>
        bool canContinueRestore(MailSrvProvider provider, Exception e)
        {
            if (provider != null && !provider.CanCotinueWork(e))
                return false;

            if (e is MailSrvProviderUserBreakException)
                return false;

            return true;
        }

        /// <summary>
        /// Throws for an unknown ID instead of returning null, so callers use the result without a
        /// null check.
        /// </summary>
        protected MailSrvProvider getProviderByIdString(string ProvideridString)
        {
            MailSrvProvider provider = MailSrvProvider.GetProvider(ProvideridString, false);
            if (provider == null)
            {
                throw new Exception(string.Format("Unknown provider '{0}'", ProvideridString));
            }
            return provider;
        }

        /// <summary>
        /// Only user break and fatal provider errors are non-continuable during backup.
        /// </summary>
        protected bool CanContinueDump(Exception e)
        {
            if (e is MailSrvProviderUserBreakException ||
                e is MailSrvProviderFatalException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A provider that fails to close is ignored so the rest still close; the list is emptied
        /// even if enumeration throws.
        /// </summary>
        private void closeUsedProviders()
        {
            try
            {
                foreach (MailSrvProvider provider in m_usedProviders)
                {
                    try
                    {
                        provider.CloseObjects();
                    }
                    catch (Exception e)
                    {
                        MailLogger.IgnoreError(e);
                    }
                }
            }
            finally
            {
                m_usedProviders.Clear();
            }
        }

        /// <summary>
        /// Duplicates are detected with ArrayList.Contains, which compares by Equals.
        /// </summary>
        private void addUsedProviders(MailSrvProvider provider)
        {
            if ((provider != null) && !m_usedProviders.Contains(provider))
               m_usedProviders.Add(provider);
        }

        /// <summary>
        /// An empty or unset includes path includes every message. The file is read once per path,
        /// and each whole line is one entry matched exactly and case-sensitively against the
        /// message body path.
        /// </summary>
        private bool IsMessageInIncludeList(string bodyPath)
        {
            if (string.IsNullOrEmpty(m_includesFile))
            {
                return true;
            }

            if (m_includeList == null)
            {
                // Created before reading so a failed read is remembered as having no value and is
                // not retried for every message.
                m_includeList = new Optional<HashSet<string>>();
                try
                {
                    HashSet<string> includeSetPath = new HashSet<string>();
                    using(StreamReader streamIncludes = new StreamReader(m_includesFile))
                    {
                        string line;
                        while ((line = streamIncludes.ReadLine()) != null)
                        {
                            includeSetPath.Add(line);
                        } 
                    }

                    m_includeList.Value = includeSetPath;
                }
                catch (Exception ex)
                {
                    MailLogger.Info(string.Format("Unable to read includes file '{0}', all email messages will be restored: {1}", m_includesFile, ex.Message));
                }
            }

            // For example, with lines a/1 and a/2, body path a/2 is included and A/2 is not; after
            // a read error every path is included.
            return !m_includeList.HasValue || m_includeList.Value.Contains(bodyPath);
        }

        /// <summary>
        /// Merges the readers by account: the first call moves every reader to its first account,
        /// later calls drop the smallest pending account and advance only its readers, and
        /// exhausted readers are ended and removed. Returns the new smallest account, whose readers
        /// stay positioned on it for GetMessagesFlags.
        /// </summary>
        private CMailAccount GetNextMailAccount(SortedList<CMailAccount, SortedSet<MailBackupReader>> mailAccounts, SortedSet<MailBackupReader> mailBackupReaders)
        {
            SortedSet<MailBackupReader> currentReaders = null;

            if (mailAccounts.Count == 0)
            {
                currentReaders = mailBackupReaders;
            }
            else
            {
                // For example, reader A holds accounts a and c, reader B holds b and c. Call one
                // gives {a:[A], b:[B]} and returns a; call two advances A to c and returns b; call
                // three advances B to c, giving {c:[A,B]}, and returns c; call four finds both
                // readers done and returns null.
                var p = mailAccounts.First();
                currentReaders = p.Value;
                mailAccounts.Remove(p.Key);
            }

            SortedSet<MailBackupReader> finishedReaders = new SortedSet<MailBackupReader>();

            foreach (var currentReader in currentReaders)
            {
                var mailAccount = currentReader.NextAccount();
                if (mailAccount == null)
                {
                    finishedReaders.Add(currentReader);
                    continue;
                }

                if (mailAccounts.ContainsKey(mailAccount))
                {
                    mailAccounts[mailAccount].Add(currentReader);
                }
                else
                {
                    mailAccounts.Add(mailAccount, new SortedSet<MailBackupReader> { currentReader });
                }
            }

            // Removal waits until after the loop because currentReaders can be the same set as
            // mailBackupReaders, which must not change while it is enumerated.
            foreach (var finishedReader in finishedReaders)
            {
                finishedReader.EndRestore();
                mailBackupReaders.Remove(finishedReader);
            }

            if (mailAccounts.Count != 0)
            {
                return mailAccounts.First().Key;
            }

            return null;
        }

        /// <summary>
        /// Reads the remaining messages of the current account from each reader and maps the
        /// lowercase UID to its flag string; messages without a UID are skipped, and for a UID in
        /// several readers the last reader in set order wins.
        /// </summary>
        private StringDictionary GetMessagesFlags(SortedSet<MailBackupReader> mailBackupReaders)
        {
            StringDictionary flags = new StringDictionary();
            foreach (var mailBackupReader in mailBackupReaders)
            {
                MailMessage message;
                while ((message = mailBackupReader.NextMessage()) != null)
                {
                    if (message.HasUID)
                    {
                        flags[message.UID.ToLowerInvariant()] = message.MailMessageFlagsToString();
                    }
                }
            }
            return flags;
        }

        #endregion private methods
    }
}
