/*
 * Backs up the mail content of a set of collected accounts on a background thread, in either full
 * or incremental mode, and attaches the resulting archive to every collected mailbox. Run or
 * RunIncrementally sets RunCalled. With no accounts, either one signals the wait handle at once;
 * otherwise it starts a worker that drives PSAMailBackupRestoreStarter, waits for it to terminate,
 * and stores the zip through the content builder. Callers block in WaitFor until the worker's
 * finally block sets the event, which happens after success or failure alike. Incremental mode
 * first lists the content, then builds an include list of changed files against the previous
 * index, and then registers the new index for the webspace.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;
using ixvarel;

namespace psa9dumpagent
{
    public sealed class MailContentSaver : MailContentCommon
    {
        /// <summary>
        /// Pairs a mail name with the mailbox object that later receives the archive reference; a
        /// null mailbox is rejected up front so the backup loop never links content to null.
        /// </summary>
        private class MailNameArc : MailName
        {
            private MailBox m_mailBox;
            public MailNameArc(string domainName, string userName, string password, MailBox mailBox)
                : base(domainName, userName, password)
            {
                if (mailBox == null)
                {
                    throw new ArgumentNullException("mailBox");
                }

                m_mailBox = mailBox;
            }

            public MailBox MailBox
            {
                get { return m_mailBox; }
            }
        }

        private readonly Site m_webspace;
        private DumpEnv m_dumpEnv;
        private ContentBuilder m_contentBuilder;
        private Mailsystem m_mailSystem;
        private Site m_domain;
        /// <summary>
        /// Starts unsignaled; because it is an AutoResetEvent, each Set releases a single WaitFor
        /// call.
        /// </summary>
        private AutoResetEvent m_waitObject = new AutoResetEvent(false);
        private bool m_runCalled = false;
        /// <summary>
        /// True only while a worker thread is inside BackupFull or BackupIncrementally; each worker
        /// clears it in its outer finally.
        /// </summary>
        private bool m_runned = false;

        public MailContentSaver(string logDir, DumpEnv env, ContentBuilder contentBuilder, Mailsystem mailSystem, Site domain, Site webspace)
            : base(logDir, env)
        {
            m_dumpEnv = env;
            m_contentBuilder = contentBuilder;
            m_mailSystem = mailSystem;
            m_domain = domain;
            m_webspace = webspace;
        }

        /// <summary>
        /// Writes the domain name returned by GetRealDomainName as Name and keeps the name exactly
        /// as given in StoredName.
        /// </summary>
        protected override void WriteDomainElementAttributes(string domainName, XmlWriter writer)
        {
            writer.WriteAttributeString("Name", GetRealDomainName(domainName));
            writer.WriteAttributeString("StoredName", domainName);
        }

        public void AddMailName(string domainName, string mailName, string password, MailBox mailBox)
        {
            MailNameArc aa = new MailNameArc(domainName, mailName, password, mailBox);

            // A name that m_mailNames already contains is not added a second time; it is only
            // logged as an error, and the existing entry stays.
            if (!m_mailNames.Contains(aa))
            {
                m_mailNames.Add(aa);
                m_env.addDebug(string.Format("Mailname '{0}' added to mail content backuping config", aa));
            }
            else
            {
                m_env.addError(string.Format("The mail name '{0}' has been already added to mail content backup", aa));
            }
        }

        public void RunIncrementally()
        {
            m_runCalled = true;
            // With nothing to back up, no thread is started, and the event is set so that WaitFor
            // returns immediately.
            if (m_mailNames.Count == 0)
            {
                m_waitObject.Set();
                return;
            }

            Thread backupingThread = new Thread(new ThreadStart(BackupIncrementally));
            backupingThread.IsBackground = true;
            backupingThread.Start();
        }

        public void Run()
        {
            m_runCalled = true;
            if (m_mailNames.Count == 0)
            {
                m_waitObject.Set();
                return;
            }

            Thread backupingThread = new Thread(new ThreadStart(BackupFull));
            backupingThread.IsBackground = true;
            backupingThread.Start();
        }

        public void WaitFor()
        {
            // Blocks until the worker or the empty-run path sets the event.
            m_waitObject.WaitOne();
        }

        public bool Runned
        {
            get { return m_runned; }
        }

        public bool RunCalled
        {
            get { return m_runCalled; }
        }


        private void BackupFull()
        {
            m_runned = true;
            try
            {

                m_env.addDebug("Mail content backup started");

                // Clears any signal left from an earlier run, so that WaitFor blocks until this
                // run's finally block sets the event again.
                m_waitObject.Reset();

                string backupFileName = CommonEnv.GetTempFileName("mcs-bf-dump");
                try
                {
                    m_env.addDebug(string.Format("Backuping mail content to file: {0}", backupFileName));

                    // A handler is added on every run and removed in the finally block, so only
                    // the current run reports stream errors.
                    PSAMailBackupRestoreStarter.OnReadingStreamError += new PSAMailBackupRestoreStarter.ErrorEventHandler(PSAMailBackupRestoreStarter_OnReadingStreamError);

                    PSAMailBackupRestoreStarter.StartMailContentBackup("Mail content saving", GetAccountsStr(), LogDir, backupFileName, null);
                    PSAMailBackupRestoreStarter.WaitForTerminate(new TaskProgressProxy(m_env));

                    Cid cidMail = m_contentBuilder.PutFile(m_mailSystem, CidType.mail, backupFileName, ".zip", m_domain, "domainmail");

                    cidMail.indexed = new CBoolean(true);

                    // Each mailbox gets its own reference into the shared archive, keyed by
                    // UserName and DomainName joined with '@'.
                    foreach (MailNameArc item in m_mailNames)
                    {
                        string fullMailName = string.Format("{0}@{1}", item.UserName, item.DomainName);
                        m_contentBuilder.AddCidToObjectContent(item.MailBox, cidMail.GetRefCid(CidType.mailname, fullMailName));
                    }
                }
                catch (Exception ex)
                {
                    riseOnError(ex);
                    // Returning here still runs the finally block, so the temp file is removed and
                    // waiters are released, but the "finished" message is skipped.
                    return;
                }
                finally
                {
                    if (File.Exists(backupFileName))
                    {
                        FileUtils.TryDeleteFile(backupFileName);
                    }

                    // A new delegate built from the same target and method compares equal to the
                    // one added earlier, so this removes that subscription.
                    PSAMailBackupRestoreStarter.OnReadingStreamError -= new PSAMailBackupRestoreStarter.ErrorEventHandler(PSAMailBackupRestoreStarter_OnReadingStreamError);

                    // This is set last, after cleanup, so a waiter never resumes while the temp
                    // file or the handler is still in place.
                    m_waitObject.Set();
                }

                m_env.addDebug("Mail content backup finished");
            }
            finally
            {
                m_runned = false;
            }
        }

        private void BackupIncrementally()
        {
            m_runned = true;
            try
            {
                m_env.addDebug("Mail content backup started");

                m_waitObject.Reset();

                string backupFileName = CommonEnv.GetTempFileName("mcs-bi-dump");
                string backupListingFileName = CommonEnv.GetTempFileName("mcs-bi-listing");
                string backupIncludesFileName = CommonEnv.GetTempFileName("mcs-bi-includes");
                string backupIndexFileName = CommonEnv.GetTempFileName("mcs-bi-index");
                try
                {
                    m_env.addDebug(string.Format("Backuping mail content to file: {0}", backupFileName));

                    PSAMailBackupRestoreStarter.OnReadingStreamError += new PSAMailBackupRestoreStarter.ErrorEventHandler(PSAMailBackupRestoreStarter_OnReadingStreamError);

                    // The first external pass only produces a listing of the current mail content;
                    // it is used to work out what changed.
                    PSAMailBackupRestoreStarter.StartMailContentListing("Mail content listing", GetAccountsStr(), LogDir, backupListingFileName);
                    PSAMailBackupRestoreStarter.WaitForTerminate(new TaskProgressProxy(m_env));

                    // Guarantees that a non-null set is passed to the builder below.
                    if (m_domain.relatedDumps == null)
                    {
                        m_domain.relatedDumps = new SortedSet<string>();
                    }
                    // Compares the listing with the last index and increment from the dump
                    // parameters, and writes the include list and the new index into the two temp
                    // files.
                    m_contentBuilder.CreateChangedFilesListAndCurrentBackupIndex(backupListingFileName, m_dumpEnv.Params.m_lastIndexPath, m_dumpEnv.Params.m_lastIncrementFile, m_domain, "domainmail", backupIncludesFileName, backupIndexFileName, m_domain.relatedDumps, null);

                    // This second pass backs up only what the include file names, unlike the full
                    // mode, which passes null.
                    PSAMailBackupRestoreStarter.StartMailContentBackup("Mail content saving", GetAccountsStr(), LogDir, backupFileName, backupIncludesFileName);
                    PSAMailBackupRestoreStarter.WaitForTerminate(new TaskProgressProxy(m_env));

                    Cid backupCid = m_contentBuilder.PutFile(m_mailSystem, CidType.mail, backupFileName, ".zip", m_domain, "domainmail");

                    backupCid.indexed = new CBoolean(true);

                    foreach (MailNameArc item in m_mailNames)
                    {
                        string fullMailName = string.Format("{0}@{1}", item.UserName, item.DomainName);
                        m_contentBuilder.AddCidToObjectContent(item.MailBox, backupCid.GetRefCid(CidType.mailname, fullMailName));
                    }

                    // The index is registered under a key built from the domain id; for example,
                    // id 7 gives "cid_domainmail_7".
                    m_contentBuilder.RegistryContentIndex(m_webspace, backupIndexFileName, "cid_domainmail_" + m_domain.id.ToString());
                }
                catch (Exception ex)
                {
                    riseOnError(ex);
                    return;
                }
                finally
                {
                    if (File.Exists(backupFileName))
                    {
                        FileUtils.TryDeleteFile(backupFileName);
                    }

                    if (File.Exists(backupListingFileName))
                    {
                        FileUtils.TryDeleteFile(backupListingFileName);
                    }

                    if (File.Exists(backupIncludesFileName))
                    {
                        FileUtils.TryDeleteFile(backupIncludesFileName);
                    }

                    // The index file is kept only once it has been registered; if a failure came
                    // earlier, it is deleted like the other temp files.
                    if (!m_contentBuilder.IsContentIndexRegistered(m_webspace, backupIndexFileName))
                    {
                        FileUtils.TryDeleteFile(backupIndexFileName);
                    }

                    PSAMailBackupRestoreStarter.OnReadingStreamError -= new PSAMailBackupRestoreStarter.ErrorEventHandler(PSAMailBackupRestoreStarter_OnReadingStreamError);

                    m_waitObject.Set();
                }

                m_env.addDebug("Mail content backup finished");
            }
            finally
            {
                m_runned = false;
            }
        }

        /// <summary>
        /// The full exception text goes to the debug log, while the warning carries only the
        /// message.
        /// </summary>
        private void riseOnError(Exception ex)
        {
            m_env.addDebug("Mail content backup failed with error", ex.ToString());
            m_env.addWarning("Mail content backup failed with error", ex.Message);
        }

        private void PSAMailBackupRestoreStarter_OnReadingStreamError(Exception ex)
        {
            riseOnError(ex);
        }

        /// <summary>
        /// Drops the mail system reference before the base cleanup runs.
        /// </summary>
        public override void Clean()
        {
            m_mailSystem = null;
            base.Clean();
        }
    }
}
