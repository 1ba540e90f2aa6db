/*
 * Restores parts of a backup dump onto this host: mail content, per-site MIME types, error
 * documents and virtual directories, global ASP.NET settings, MS SQL databases, and IIS logging
 * switches. Construction validates the parameters, installs one log writer and connects a
 * repository helper. Later calls unpack content ids (Cid) from that repository into temporary
 * files or folders, pass them to external utilities or to SQL Server, and delete the temporaries
 * in finally blocks. Mail restore runs in the order Init, then Add calls, then Start, then
 * WaitFor, all through the single m_mailContentRestorer field. Database restores read admin
 * credentials and size limits through db.query, restore from a script or a native backup, and then
 * relink orphaned users.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PsaFactory;
using ixvarel.Logger;
using psacommon;
using psadumpschema;
using psadumpschema.Extensions;
using psadumpschema.Types;
using psarepository;
using System.Runtime.InteropServices;
using System.Xml;
using ixvarel;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Threading;
using welratix.idna;

namespace psadumpagent
{
    /// <summary>
    /// Holds one parameter set and one repository connection for its whole lifetime; every restore
    /// method below reads them.
    /// </summary>
    public class RestoreEnv : CommonEnv
    {
        /// <summary>
        /// Assigned once in init and never replaced; CommonParameters and all restore paths read
        /// it.
        /// </summary>
        private RestoreParams m_params;
        /// <summary>
        /// Created before initLoggers runs because the repository log writer takes this helper; it
        /// is connected afterwards in connectToRepository.
        /// </summary>
        private RepositoryHelper m_repository;
        /// <summary>
        /// Non-null only between InitMailContentRestore and WaitForMailContentRestoreFinish; the
        /// Add and Start methods rely on it being set.
        /// </summary>
        private MailContentRestorer m_mailContentRestorer;

        public RestoreEnv(RestoreParams _params)
        {
            init(_params);
        }
        /// <summary>
        /// Gives the base class the restore parameters as its common parameter set.
        /// </summary>
        internal override CommonParameters CommonParameters
        {
            get { return m_params; }
        }

        #region Init functions
        /// <summary>
        /// Order matters: the helper must exist before the log writers are built, and the writers
        /// are added before the connection attempt runs.
        /// </summary>
        private void init(RestoreParams _params)
        {
            // A null argument fails here, before any field is set.
            if(_params == null)
                throw new ArgumentNullException("_params");
            m_params = _params;
            m_repository = new RepositoryHelper(this, m_params.m_loggerPointer);
            initLoggers();
            connectToRepository();
        }

        /// <summary>
        /// Adds one writer only: the repository log when a logger pointer is supplied, otherwise a
        /// file in an existing session folder, otherwise the console. Each writer gets the same
        /// verbose level.
        /// </summary>
        protected virtual void initLoggers()
        {
            if(m_params.m_loggerPointer != IntPtr.Zero)
            {

                AbstractLogWriter psaRepoWriter = new RepositoryLogWriter(
                                         "repo", m_repository, m_params.m_verboseLevel);
                Logger.AddLogWriter(psaRepoWriter);
            }
            else if(m_params.m_sessionPath != null && Directory.Exists(m_params.m_sessionPath))
            {
                // For a session path of C:\s the log goes to C:\s\psarestore.log.
                string logFilePath = Path.Combine(m_params.m_sessionPath, "psarestore.log");
                AbstractLogWriter psaRepoWriter = new FileLogWriter(
                                         "file", logFilePath, m_params.m_verboseLevel);
                Logger.AddLogWriter(psaRepoWriter);
            }
            else
            {
                AbstractLogWriter psaRepoWriter = new ConsoleLogWriter("console", m_params.m_verboseLevel);

                Logger.AddLogWriter(psaRepoWriter);
            }            
        }
        /// <summary>
        /// Chooses the first address source that is present: an existing repository pointer, then a
        /// URL with login and password, then the session path with no credentials. If none is set,
        /// the restore cannot go on and a BUFatalException is thrown.
        /// </summary>
        private void connectToRepository()
        {
            IntPtr ptr = m_params.m_repositoryPointer;
            if (m_params.m_repositoryPointer != IntPtr.Zero)
            {
                m_repository.ConnectToExist(m_params.m_repositoryPointer);
                return;
            }
            if (!string.IsNullOrEmpty(m_params.m_repositoryUrl))
            {
                m_repository.Connect(m_params.m_repositoryUrl, m_params.m_repositoryLogin, m_params.m_repositoryPassword);
                return;
            }
            if (!string.IsNullOrEmpty(m_params.m_sessionPath))
            {
                m_repository.Connect(m_params.m_sessionPath, null, null);
                return;
            }
            throw new BUFatalException("Cannot restore dump. The repository address is unknown.");
        }
        /// <summary>
        /// Messages reach Logger only when a logger pointer was supplied. Messages whose LogType
        /// value is greater than the configured verbose level are also dropped.
        /// </summary>
        protected override void addLog(LogType logType, string message, string details)
        {
            if (m_params.m_loggerPointer == IntPtr.Zero)
                return;
            if (logType > (LogType)m_params.m_verboseLevel)
                return;
            switch (logType)
            {
                case LogType.ERROR:
                    Logger.Error(message, details);
                    break;
                case LogType.WARNING:
                    Logger.Warning(message, details);
                    break;
                case LogType.INFO:
                    Logger.Info(message, details);
                    break;
                case LogType.DEBUG:
                    Logger.Debug(message, details);
                    break;
                case LogType.TRACE:
                    Logger.Trace(message, details);
                    break;
                // A LogType with no case of its own is written as debug.
                default:
                    Logger.Debug(message, details);
                    break;
            }
        }
        #endregion

        #region Private members
        /// <summary>
        /// Private accessor that the unpack helpers use to reach the connected repository.
        /// </summary>
        private RepositoryHelper Repository
        {
            get { return m_repository; }
        }
        #endregion

        #region Public MailRestore members

        /// <summary>
        /// Creates the process of restoring names previously extracted from dump
        /// </summary>
        public virtual void InitMailContentRestore()
        {
            addDebug("InitMailContentRestore");
            // Any restorer left from an earlier run is waited for, cleaned and cleared before a
            // new one is created.
            WaitForMailContentRestoreFinish();
            if (m_mailContentRestorer != null)
            {
                throw new BUException("Mail names restore process is already started!");
            }
            else
                try
                {
                    // The restorer works in the session folder and reports back through this
                    // environment.
                    m_mailContentRestorer = new MailContentRestorer(m_params.m_sessionPath, this);
                }
                catch (Exception ae)
                {
                    // The creation failure is kept as the inner exception, and its message is
                    // copied into the new one.
                    throw new BUException(string.Format(
                            "Cannot create mail content restorer [{0}]!", ae.Message), ae);
                }
        }
        /// <summary>
        /// Adds to process the restoring of specified mail name
        /// </summary>
        public void AddMailNameRestoreInfo(string mailName, string password, string domainName)
        {
            // Only mailName and domainName are checked for null; the password goes straight to
            // decryption.
            if (mailName == null)
                throw new ArgumentNullException("mailName");
            if (domainName == null)
                throw new ArgumentNullException("domainName");

            // Converts an internationalized domain to its ASCII (punycode) form so it matches how
            // domains are stored.
            domainName = Idn.ToAscii(domainName); //to support UTF-8
            // The password arrives encrypted and is queued in decrypted form.
            password = Psafactory.psa.DecryptPassword(password);
            // Needs InitMailContentRestore to have run first, or the restorer field is null. The
            // restorer takes the domain first, then the mail name.
            m_mailContentRestorer.AddMailNameRestoreInfo(domainName, mailName, password);
        }
        /// <summary>
        /// Adds to process the restoring of content from specified dump
        /// </summary>
        public void ExtractDomainMailContent(string localDumpFile, string includesPath = null)
        {
            // Same precondition as AddMailNameRestoreInfo. Dumps are queued here and processed
            // only once StartMailContentRestore runs.
            m_mailContentRestorer.AddDumpFile(localDumpFile, includesPath);
        }
        /// <summary>
        /// Start mail content restore process
        /// </summary>
        public virtual void StartMailContentRestore()
        {
            addDebug("StartMailContentRestore called");
            // Start without a prior Init is rejected here, rather than failing on a null field.
            if (m_mailContentRestorer == null)
            {
                throw new BUException("Mail names restore process was not initialized properly");
            }
            // Run is expected after all names and dump files have been added.
            m_mailContentRestorer.Run();
        }
        /// <summary>
        /// Waiting for mail content restore process to finish
        /// </summary>
        public void WaitForMailContentRestoreFinish()
        {
            // Does nothing when no restorer exists. Otherwise it blocks until the restorer
            // finishes, cleans it up and clears the field, so Init can be called again.
            if (m_mailContentRestorer != null)
            {
                addDebug("WaitForMailContentRestoreFinish: waiting...");
                m_mailContentRestorer.WaitFor();
                m_mailContentRestorer.Clean();
                m_mailContentRestorer = null;
            }
        }
        public virtual string GetMailTechXmlLogFile()
        {
            // Path inside the session folder; with a null session path, Path.Combine throws.
            return Path.Combine(m_params.m_sessionPath, "PSAMail.tech.xml");
        }
        #endregion

        public void RestoreDomainMimeTypes(string domainName, string subDomainName, ArrayList mimeKeys, ArrayList mimeValues, bool merge)
        {
            // Delegates to a newly built helper instance; see
            // CommonRestoreFunction.restoreMimeTypes.
            RestoreFunction.restoreMimeTypes(domainName, subDomainName, mimeKeys, mimeValues, merge);
        }

        #region CommonFunction

        /// <summary>
        /// Helper that builds web-server management utility calls and runs them through the owning
        /// environment, which also receives its warnings.
        /// </summary>
        private class CommonRestoreFunction : CommonEnv.CommonFunction
        {
            private CommonEnv m_env;
            public CommonRestoreFunction(CommonEnv env)
            {
                m_env = env;
            }

            public void restoreMimeTypes(string domain, string subdomain, ArrayList mimeKeys, ArrayList mimeValues, bool merge)
            {
                // For subdomain "sub" and domain "example.com" the site is "sub.example.com"; a
                // null or empty subdomain leaves the domain alone.
                string vhostName = !string.IsNullOrEmpty(subdomain) ? subdomain + "." + domain : domain;
                // Holds the key=value list that the utility reads from a file.
                string mimeFileName = GetTempFileName("re-rmt-mime");
                try
                {
                    vhostName = Idn.ToAscii(vhostName); // to support UTF-8 - convert back to punycode
                    using (StreamWriter stw = new StreamWriter(mimeFileName))
                    {
                        // Keys and values are paired by index, so mimeValues needs at least as
                        // many entries as mimeKeys. For keys [".htm", ".js"] and values
                        // ["text/html", "text/javascript"] the file holds
                        // ".htm=text/html;.js=text/javascript;".
                        for (int i = 0; i < mimeKeys.Count; ++i)
                        {
                            stw.Write(string.Format("{0}={1};",
                                            mimeKeys[i], mimeValues[i]));
                        }
                    }
                    // Each name=value argument is escaped as a whole. With merge set, " --merge"
                    // is appended; without it, no merge flag is passed.
                    m_env.execUtil(WebSrvMngPath, "--set-mime-types " +
                        ExecUtils.escapeCmdArgument("--vhost-name=" + vhostName) + " " +
                        ExecUtils.escapeCmdArgument("--mime-types=" + mimeFileName) +
                        (merge ? " --merge" : ""));
                }
                catch (Exception e)
                {
                    // Logs a warning and rethrows, so the caller still sees the failure.
                    m_env.addWarning(string.Format(
                                    "Unable to update list of mime types configuration of '{0}'",
                                    vhostName, e.Message));
                    throw;
                }
                finally
                {
                    // The temporary list file is removed whether the utility succeeded or not.
                    if (File.Exists(mimeFileName)) FileUtils.TryDeleteFile(mimeFileName);
                }
            }

            /// <summary>
            /// The error-docs file belongs to the caller, which deletes it; this method may rewrite
            /// it first for 12.0 dumps.
            /// </summary>
            public void restoreErrorDocs(string domain, string subdom, string errorDocsFile, Version originalDumpVersion)
            {
                string vhostName = !string.IsNullOrEmpty(subdom) ? subdom + "." + domain : domain;

                try
                {
                    /*
                     * Windows 12.0 dumps contained invalid wbemdocerrxml.xml files.
                     * If we get error doc node without any attributes (parameters) we need to skip it.
                     */
                    if (originalDumpVersion == new Version("12.0"))
                        removeInvalidNodesFromErrorDocsCfg(errorDocsFile);

                    // The conversion runs after the 12.0 cleanup, so a warning about a cleanup
                    // failure still shows the Unicode site name.
                    vhostName = Idn.ToAscii(vhostName); // to support UTF-8 - convert back to punycode
                    m_env.execUtil(WebSrvMngPath,
                        "--set-error-docs " +
                        ExecUtils.escapeCmdArgument("--vhost-name=" + vhostName) + " " +
                        ExecUtils.escapeCmdArgument("--error-docs=" + errorDocsFile) + " --via-file");
                }
                catch (Exception e)
                {
                    // Warns with the exception message as details, then rethrows.
                    m_env.addWarning(string.Format(
                                    "Unable to restore error docs for domain '{0}'",
                                    vhostName), e.Message);
                    throw;
                }
            }

            /// <summary>
            /// Rewrites the file in place and removes each direct child of the root that has no
            /// attributes; deeper nodes are left as they are. XmlResolver is null, so loading
            /// resolves no external entities or DTDs.
            /// </summary>
            private void removeInvalidNodesFromErrorDocsCfg(string errorDocsFile)
            {
                XmlDocument confXMLDoc = new XmlDocument();
                confXMLDoc.XmlResolver = null;
                confXMLDoc.Load(errorDocsFile);
                XmlNode rootNode = confXMLDoc.DocumentElement;
                if (rootNode != null)
                {
                    // A copied list is iterated because RemoveChild changes ChildNodes during the
                    // loop.
                    foreach (XmlElement node in rootNode.ChildNodes.Cast<XmlNode>().ToList())
                    {
                        if (node.HasAttributes == false)
                            rootNode.RemoveChild(node);
                    }
                }
                // The file is saved even when it has no root element.
                confXMLDoc.Save(errorDocsFile); 
            }

            /// <summary>
            /// Unlike the other two helpers, a whitespace-only subdomain counts as absent. Failures
            /// are logged twice, once with the message and once with the full exception text, and
            /// are not rethrown.
            /// </summary>
            public void restoreVirtualDirs(
                                string domain, string subdomain, string vdirFileName)
            {
                string vhostName = string.IsNullOrWhiteSpace(subdomain) ? domain :
                                subdomain + "." + domain;
                try
                {
                    vhostName = Idn.ToAscii(vhostName); // to support UTF-8 - convert back to punycode
                    m_env.execUtil(WebSrvMngPath, "--update-vdirs " +
                        ExecUtils.escapeCmdArgument("--vhost-name=" + vhostName) + " " +
                        ExecUtils.escapeCmdArgument("--vdir-config=" + vdirFileName));
                }
                catch (Exception e)
                {
                    m_env.addWarning(string.Format(
                                    "Unable to restore Virtual Directories configuration for domain '{0}'",
                                    vhostName), e.Message);
                    m_env.addWarning(string.Format(
                                     "Unable to restore Virtual Directories configuration for domain '{0}'",
                                    vhostName), e.ToString());
                }
            }
        }
        /// <summary>
        /// Builds a new helper on every access; it keeps no state besides the environment
        /// reference.
        /// </summary>
        private CommonRestoreFunction RestoreFunction { get { return new CommonRestoreFunction(this); } }
        #endregion

        /// <summary>
        /// Unpacks the configuration Cid into a temporary folder and restores each top-level file
        /// whose name without extension is in SupportedAspNetComponents. For example, "x.config" is
        /// restored only if "x" is listed. The folder is then removed recursively, and any error
        /// from that removal is ignored.
        /// </summary>
        public void RestoreGlobalAspNetSettings(Cid aspnetConfigCid)
        {
            if (aspnetConfigCid == null)
                throw new ArgumentNullException("aspnetConfigCid");

            string aspnetSettingsTempDir = CommonEnv.GetTempDirName("re-rgans-cid");

            try
            {
                UnpackCidToDir(aspnetConfigCid, aspnetSettingsTempDir);
                // Only files directly in the folder are considered, not subfolders.
                foreach (string path in Directory.GetFiles(aspnetSettingsTempDir))
                {
                    if (CommonEnv.SupportedAspNetComponents.Contains(Path.GetFileNameWithoutExtension(path)))
                        AspNetGlobalSettingsRestorer.Restore(this, path);
                }
            }
            finally
            {
                try { Directory.Delete(aspnetSettingsTempDir, true); }
                catch (Exception e) { ignoreException(e); }
            }
        }

        /// <summary>
        /// Handles only HTTP error-document cids. Other typed cids produce a warning, and a cid
        /// with no type does nothing. Failures are warned and rethrown.
        /// </summary>
        public void RestoreDomainContent(Cid cid, string domainName, string subDomainName, IList<string> ignoredDirs)
        {
            // The label is "sub.domain" unless the subdomain is exactly empty.
            addDebug(string.Format("RestoreDomainContent of domain '{0}', cid='{1}",
                subDomainName == string.Empty ? domainName : (subDomainName + "." + domainName),
                    cid.str()));
            try
            {
                if (cid.type != null)
                {
                    CidType cidType = (CidType) cid.type;
                    if (cidType == CidType.CID_TYPE_HTTP_ERRDOC)
                    {
                        // Temporary target for the single unpacked error-docs file.
                        string errorDocsFile = GetTempFileName("re-rdc-cid");
                        try
                        {
                            UnpackCidToFile(cid, errorDocsFile);
                            // The original dump version is parsed with Version, so the error-docs
                            // step can apply its 12.0 cleanup.
                            RestoreFunction.restoreErrorDocs(
                                                domainName, subDomainName, errorDocsFile, new Version(m_params.m_originalDumpVersion));
                        }
                        finally
                        {
                            // The temporary file is removed on both success and failure.
                            if (File.Exists(errorDocsFile)) { FileUtils.TryDeleteFile(errorDocsFile); }
                        }
                    }
                    else { addWarning(string.Format("Unknown cid content '{0}'", cid.str())); }
                }
            }
            catch (Exception e)
            {
                // Warns with the full exception text, then rethrows to the caller.
                addWarning(string.Format(string.Format("Cannot RestoreDomainContent of domain '{0}', cid='{1}",
                    subDomainName == string.Empty ? domainName : (subDomainName + "." + domainName),
                        cid.str())), e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Overload for a repository Cid. It unpacks the config into a temporary file and parses
        /// it, then the shared overload rewrites the same file and passes it to the utility. The
        /// file is deleted afterwards.
        /// </summary>
        public void RestoreVirtualDirectories(Cid cid, string domainName, string subDomainName, string oldVhostsDir, IList<string> ignoredDirs)
        {
            string virtualDirectoriesTempFile = GetTempFileName("re-rvd-vdirs");
            try
            {
                UnpackCidToFile(cid, virtualDirectoriesTempFile);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(virtualDirectoriesTempFile);

                // The temporary file doubles as the output path that the private overload saves
                // to.
                RestoreVirtualDirectories(domainName, subDomainName, oldVhostsDir, ignoredDirs, virtualDirectoriesTempFile, xmlDoc);
            }
            finally
            {
                if (File.Exists(virtualDirectoriesTempFile))
                {
                    FileUtils.TryDeleteFile(virtualDirectoriesTempFile);
                }
            }
        }

        /// <summary>
        /// Overload for XML passed as a string. vhostName is used as the domain, the subdomain is
        /// empty and no caller-ignored dirs apply. The temporary file is first created by the Save
        /// in the private overload.
        /// </summary>
        public void RestoreVirtualDirectories(string vhostName, string oldVhostsDir, string vdirsXml)
        {
            string virtualDirectoriesTempFile = GetTempFileName("re-rvd-cid");
            try
            {
                // Logs the raw XML before parsing, so a parse failure can be matched to its input.
                addDebug(string.Format("{0} vdirsXml: {1}", MethodBase.GetCurrentMethod().Name, vdirsXml));

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(vdirsXml);
                RestoreVirtualDirectories(vhostName, string.Empty, oldVhostsDir, new List<string>(), virtualDirectoriesTempFile, xmlDoc);
            }
            finally
            {
                if (File.Exists(virtualDirectoriesTempFile))
                {
                    FileUtils.TryDeleteFile(virtualDirectoriesTempFile);
                }
            }
        }

        /// <summary>
        /// Pipeline: remove the caller-ignored dirs, remove a fixed list of standard dirs, rebase
        /// paths from the old vhosts root to VHostDir when an old root is known, save to tempFile,
        /// then call the update utility.
        /// </summary>
        private void RestoreVirtualDirectories(string domainName, string subDomainName, string oldVhostsDir, IList<string> ignoredDirs,
            string tempFile, XmlDocument xmlDoc)
        {
            addDebug("Before vdirs removing " + xmlDoc.OuterXml);

            StringBuilder xpathFilter = new StringBuilder();
            filterIgnoredDirList(xmlDoc, ignoredDirs);

            // Each entry is matched as a top-level vdir name under the root vdir element.
            string[] worstcaseStandardIgnoredDirs = new string[] { "_vti_bin", "jakarta", "JRunScripts", "CFIDE", "cfdocs", "cgi-bin", "zalnotor-stat"};
            filterIgnoredDirList(xmlDoc, worstcaseStandardIgnoredDirs);

            addDebug("After vdirs removing " + xmlDoc.OuterXml);

            addDebug(string.Format("oldVhostsDir {0}", oldVhostsDir));

            // Paths are rebased only when an old root is known; otherwise the XML is saved after
            // filtering alone.
            if (!string.IsNullOrEmpty(oldVhostsDir))
            {

                // Both roots get the same separator and lose trailing separators, so the prefix
                // test compares like with like. For example, "C:/vhosts/" becomes "C:\vhosts" on
                // Windows.
                oldVhostsDir = oldVhostsDir.Replace(
                    Path.AltDirectorySeparatorChar,
                    Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                string newVhostsDir = VHostDir.Replace(
                    Path.AltDirectorySeparatorChar,
                    Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                string currentVhostsDir = VHostDir;
                addDebug(string.Format("currentVhostsDir {0}", currentVhostsDir));

                // A root vhost element becomes a vdir before the search. This happens only in this
                // branch and after the ignored-dir filters have already run.
                renameVhostElementToVdir(xmlDoc);
                // Only vdir elements that have a path attribute are rebased.
                foreach (XmlElement node in xmlDoc.SelectNodes("//vdir[count(@path) > 0]"))
                {
                    string path = node.Attributes["path"].Value.Replace(
                        Path.AltDirectorySeparatorChar,
                        Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                    addDebug(string.Format("path {0}", path));

                    // The prefix match ignores case. The next condition also requires a separator
                    // right after the prefix, so "C:\vhosts2\a" is not treated as being under
                    // "C:\vhosts".
                    if (path.StartsWith(oldVhostsDir, StringComparison.OrdinalIgnoreCase))
                    {
                        if (
                            (path.Length == oldVhostsDir.Length) ||
                            (
                                (path.Length >= oldVhostsDir.Length) && (path[oldVhostsDir.Length] == Path.DirectorySeparatorChar)
                            )
                        )
                        {
                            // With old root "C:\old", new root "D:\new" and path
                            // "C:\old\site\web", the result is "D:\new\site\web". A path equal to
                            // "C:\old" becomes "D:\new".
                            node.Attributes["path"].Value = Path.Combine(newVhostsDir,
                                    path.Substring(oldVhostsDir.Length).TrimStart(Path.DirectorySeparatorChar));
                        }
                    }
                }
                addDebug("After fix vdirs targets " + xmlDoc.OuterXml);
            }

            // The file is saved whether or not any path was rebased.
            xmlDoc.Save(tempFile);

            RestoreFunction.restoreVirtualDirs(domainName, subDomainName, tempFile);
        }

        /// <summary>
        /// Does nothing unless the document root is a vhost element. Otherwise it copies every
        /// attribute but blanks name, moves all children, and swaps the new element in as root. For
        /// example, &lt;vhost name="a" path="p"&gt; becomes &lt;vdir name="" path="p"&gt; with the
        /// same children.
        /// </summary>
        private static void renameVhostElementToVdir(XmlDocument xmlDoc)
        {
            XmlElement vhostElement = xmlDoc.SelectSingleNode("/vhost") as XmlElement;
            if (vhostElement == null)
            {
                return;
            }

            XmlElement vdirElement = xmlDoc.CreateElement("vdir");

            foreach (XmlAttribute attr in vhostElement.Attributes)
            {
                XmlAttribute newAttr = xmlDoc.CreateAttribute(attr.Name);
                newAttr.Value = (attr.Name == "name") ? string.Empty : attr.Value;
                vdirElement.Attributes.Append(newAttr);
            }

            // AppendChild moves each node out of vhostElement, so a copy of the child list is
            // iterated.
            foreach (XmlNode node in vhostElement.ChildNodes.Cast<XmlNode>().ToList())
            {
                vdirElement.AppendChild(node);
            }

            vhostElement.ParentNode.ReplaceChild(vdirElement, vhostElement);
        }

        private void filterIgnoredDirList(XmlDocument xmlDoc, IList<string> ignoredDirs)
        {
            if (ignoredDirs != null && ignoredDirs.Count > 0)
            {
                foreach (string ignoredDir in ignoredDirs)
                {
                    StringBuilder xpathFilter = new StringBuilder("/vdir");
                    string[] levelNames = ignoredDir.Trim('/').Split('/');
                    foreach (string levelName in levelNames)
                    {
                        xpathFilter.AppendFormat("/vdirs/vdir[@name='{0}']", levelName);
                    }
                    XmlNode xmlNode = xmlDoc.SelectSingleNode(xpathFilter.ToString());

                    if (xmlNode != null)
                    {
                        xmlNode.ParentNode.RemoveChild(xmlNode);
                        addDebug(string.Format("Removed child vdir: {0}", xpathFilter.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Unpacks into a fresh temporary folder and moves only the first extracted file to toFile;
        /// any other files are deleted along with the folder. An empty extraction throws
        /// BUException. Errors while removing the folder are ignored.
        /// </summary>
        public void UnpackCidToFile(Cid cid, string toFile)
        {
            addDebug(string.Format("UnpackCidToFile to file '{0}'", toFile));

            string tempDir = GetTempDirName("re-uctf-cid");

            try
            {
                System.IO.Directory.CreateDirectory(tempDir);
                List<string> fileList = new List<string>();
                Repository.UnpackCid(cid, tempDir, fileList);

                if (fileList.Count > 0)
                {
                    // File.Move fails when the target exists, so any existing toFile is deleted
                    // first.
                    if (File.Exists(toFile)) { FileUtils.TryDeleteFile(toFile); }
                    File.Move(Path.Combine(tempDir, fileList[0]), toFile);
                }
                else
                {
                    throw new BUException("Extracted file list is empty!");
                }
            }
            finally
            {
                try { Directory.Delete(tempDir, true); }
                catch (Exception e) { ignoreException(e); }
            }
        }

        void UnpackCidToDir(Cid cid, string toDir)
        {
            // Unpacks everything into toDir and collects no file list.
            Repository.UnpackCid(cid, toDir, null);
        }


        public void RestoreMsSQLDatabase(Cid cid, string databaseName, string host, string port, string user, string password)
        {
            // Passes no admin credentials, so the full overload looks them up from the server
            // table.
            RestoreMsSQLDatabase(cid, databaseName, host, port, user, password, null, null);
        }

        public void RestoreMsSQLDatabase(Cid cid, string databaseName, string host, string port, string user, string password,
                                        string adminLogin, string adminPassword)
        {
            string realHost = SqlUtils.PrepareMsSqlHostName(host);
            addDebug(string.Format("RestoreMsSQLDatabase '{0}'", databaseName));

            // When no admin login is given, credentials come from the DatabaseServers row for this
            // host. If there is no row both stay null, and GetConnection falls back to attempts
            // without a login.
            if (string.IsNullOrEmpty(adminLogin))
            {
                // The raw host is used for this lookup; realHost is used only for the connection.
                getDbServerAdministratorCredentials("mssql", host, out adminLogin, out adminPassword);                
            }

            // This connection to master stays open for the native restore and for the
            // orphaned-user check.
            using (SqlConnection connection = GetConnection(realHost, adminLogin, adminPassword))
            {
                try
                {
                    string tempDirName = GetTempDirName("re-rmssd-cid");
                    try
                    {
                        List<string> fileList = new List<string>();
                        Repository.UnpackCid(cid, tempDirName, fileList);
                        // Only the first extracted file is used; an empty list throws, and that
                        // error is wrapped below like any other.
                        if (fileList.Count == 0)
                        {
                            throw new BUException("Extracted database file list is empty!");
                        }
                        string f_name = Path.Combine(tempDirName, fileList[0]);

                        // The cid type decides between replaying a script and restoring a native
                        // backup; any other type, or none, throws.
                        if (cid.type != null && cid.type == CidType.CID_TYPE_MSSQLDB_META)    //from script
                        {
                            restoreMsSQLDatabaseFromScript(host, user, password, databaseName, f_name, adminLogin, adminPassword);
                        }
                        else if (cid.type != null && cid.type == CidType.CID_TYPE_MSSQLDB_NATIVE)   //from native dump
                        {
                            restoreMsSQLDatabaseFromNativeDump(connection, host, port, databaseName, f_name);
                        }
                        else
                        {
                            throw new BUException(string.Format("Unknown db cid format '{0}'", cid.type == null ? string.Empty : cid.type.ToString()));
                        }

                        // The user check runs after either restore path, on the same admin
                        // connection.
                        checkRestoredMsSqlUsers(connection, databaseName);

                    }
                    finally
                    {
                        // The temporary folder is removed whatever the outcome, and removal errors
                        // are ignored.
                        try { Directory.Delete(tempDirName, true); }
                        catch (Exception e) { ignoreException(e); }
                    }
                }
                catch (Exception e)
                {
                    // Every failure, including the type and file-list errors above, reaches the
                    // caller as an InformationalException that names the database and host.
                    throw new InformationalException("Unable to restore MS-SQL database '" + databaseName + "' to MS-SQL server '"
                        + host + "'. Error info:" + Environment.NewLine + e.Message, e);
                }
            }
        }

        internal SqlConnection GetConnection(string hostName, string login, string password)
        {
            // Connects to master when no database is named.
            return GetConnection(hostName, login, password, "master");
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose. It first tries the given login
        /// and ignores a failure; then it tries each listed network library in order with the same
        /// settings. The first success is returned, and if all attempts fail a BUException is
        /// thrown.
        /// </summary>
        internal SqlConnection GetConnection(string hostName, string login, string password, string database)
        {
            SqlConnection connection = null;
            SqlConnectionStringBuilder connString = new SqlConnectionStringBuilder();
            connString.ConnectTimeout = getADOConnectionTimeout();
            connString.DataSource = hostName;
            connString.InitialCatalog = database;
            connString.PersistSecurityInfo = true;
            connString.ApplicationName = "Zalnotor restore";
            connString.UserID = login;
            connString.Password = password;
            // The first attempt needs both login and password; otherwise only the network-library
            // attempts run.
            if (login != null && password != null)
            {
                try
                {
                    connection = new SqlConnection(connString.ToString());
                    connection.Open();
                    return connection;
                }
                catch (Exception e)
                {
                    ignoreException(e);
                    connection = null;
                }
            }
            if (connection == null)
            {
                // Try to connect without explicitly specified credents (for very old mssql connections tool)
                string[] protocolsToTry = new string[] { "dbmslpcn", "dbnmpntw" };
                foreach (string protocol in protocolsToTry)
                {
                    try
                    {
                        addDebug("Trying protocol: " + protocol);
                        // The builder keeps its user and password values, so these attempts still
                        // pass whatever credentials were set, including nulls.
                        connString.NetworkLibrary = protocol;
                        connection = new SqlConnection(connString.ToString());
                        connection.Open();
                        return connection;
                    }
                    catch (Exception e)
                    {
                        ignoreException(e);
                        continue;
                    }
                }
            }
            throw new BUException(string.Format("Unable to connect to {0} with login {1}", hostName, login));
        }

        /// <summary>
        /// Reads the script as UTF-16 big-endian text. Before it runs, each file path the script
        /// would create is moved into the server's data or log folder under a name that does not
        /// yet exist there. For data folder D:\Data and script path "x\shop.mdf", the new path is
        /// D:\Data\shop.mdf, then D:\Data\shop[1].mdf if that exists, then shop[2].mdf, and so on.
        /// </summary>
        void restoreMsSQLDatabaseFromScript(string host, string login, string password,
                                                        string dbName, string fileName,
                                                        string adminLogin, string adminPassword)
        {
            string dataPath = null;
            string logPath = null;

            using (StreamReader sr = new StreamReader(fileName, Encoding.BigEndianUnicode))
            {
                MsSqlScriptExecutor executor = new MsSqlScriptExecutor(host,
                                                                        adminLogin, adminPassword,
                                                                        login, password,
                                                                        sr, this, dbName);

                // A separate admin connection used only to find folders and test for existing
                // files; it is closed before the script executes.
                using (SqlConnection con = GetConnection(SqlUtils.PrepareMsSqlHostName(host), adminLogin, adminPassword))
                {
                    PSAUtils.GetSQLDataLocations(con, ref dataPath, ref logPath);

                    // Both the data and log folders must be known, or there is nowhere to place
                    // the files.
                    if (dataPath == null || logPath == null)
                    {
                        throw new Exception(string.Format("Unable to obtain MS-SQL '{0}' Data path.", host));
                    }

                    string mssqlVersion = SqlUtils.GetMsSqlVersion(con);
                    // Treated as true when no version string is returned; otherwise true only when
                    // the major version is 8.
                    bool isMssql2000 = true;
                    if (!string.IsNullOrEmpty(mssqlVersion))
                    {
                        Version ver = new Version(mssqlVersion);
                        isMssql2000 = ver.Major == 8;
                    }

                    foreach (MsSqlScriptExecutor.PathChange change in executor.PathsForChange)
                    {
                        string name = Path.GetFileNameWithoutExtension(change.Path);
                        string ext = Path.GetExtension(change.Path);
                        // Log files go to the log folder; every other path type goes to the data
                        // folder.
                        string dirPath = (change.PathType == MsSqlScriptExecutor.PathType.LogFile) ? logPath : dataPath;
                        string restrictDb = Path.Combine(dirPath, name + ext);
                        int i = 1;
                        while (SqlUtils.IsFileExistsInRemoteSql(con, restrictDb, isMssql2000))
                        {
                            restrictDb = Path.Combine(dirPath, name + "[" + i + "]" + ext);
                            ++i;
                        }
                        change.ChangedPath = restrictDb;
                    }
                }

                // Runs after the admin connection is closed, while the script reader is still
                // open.
                executor.ExecuteScript();
            }
        }

        /// <summary>
        /// Both outputs stay null when no matching server row exists. The stored admin password is
        /// decrypted before it is returned.
        /// </summary>
        private void getDbServerAdministratorCredentials(string type, string host, out string adminLogin, out string adminPassword)
        {
            adminLogin = null;
            adminPassword = null;

            using (PSASQLRecordSet dbservers = db.query(
                "SELECT `admin_login`, `admin_password` FROM `DatabaseServers` WHERE `type` = '?' AND `host` = '?'",
                type, host))
            {
                if (dbservers.next())
                {
                    adminLogin = dbservers["admin_login"];
                    adminPassword = Psafactory.psa.DecryptPassword(dbservers["admin_password"]);
                }
            }
        }

        /// <summary>
        /// Reads the file-size and log-size limits of the subscription that owns this database on
        /// this server. A value of -1 means no such limit was found. Values are parsed with
        /// Convert.ToInt64, so a non-numeric value throws.
        /// </summary>
        private void getMssqlDbLimitsFromPsaDb(string dbName, string host, string port,
                                            out long maxDbFileSize, out long maxDbLogFileSize)
        {
            maxDbFileSize = -1;
            maxDbLogFileSize = -1;
            string query = "SELECT lim.limit_name, lim.value " +
                "FROM data_bases AS db " +
                  "INNER JOIN databaseservers AS dbs ON db.db_server_id = dbs.id " +
                  "INNER JOIN subscriptions AS sub ON db.dom_id = sub.object_id AND sub.object_type = 'domain' " +
                  "INNER JOIN subscriptionproperties AS subp ON sub.id = subp.subscription_id " +
                  "INNER JOIN limits AS lim ON subp.value = lim.id " +
                "WHERE dbs.type = 'mssql' AND db.name = '?' AND dbs.host = '?' AND dbs.port = '?' " +
                    "AND subp.name = 'limitsId' AND (lim.limit_name = 'mssql_dbase_filesize' OR lim.limit_name = 'mssql_dbase_log_filesize')";

            using (PSASQLRecordSet limitSet = db.query(query, dbName, host, port))
            {
                while (limitSet.next())
                {
                    if (limitSet[0] == "mssql_dbase_filesize")
                    {
                        maxDbFileSize = System.Convert.ToInt64(limitSet[1]);
                    }
                    if (limitSet[0] == "mssql_dbase_log_filesize")
                    {
                        maxDbLogFileSize = System.Convert.ToInt64(limitSet[1]);
                    }
                }
            }
        }

        private static string escapeSqlString(string value)
        {
            // Doubles single quotes for a T-SQL string literal, so O'Brien becomes O''Brien; null
            // stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        private static string escapeSqlIdentifier(string value)
        {
            // Doubles closing brackets for a bracketed T-SQL name, so a]b becomes a]]b.
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// Flow: read limits, copy the dump to a remote server if needed, find the data and log
        /// folders, read the logical file list with FILELISTONLY, build MOVE clauses, check sizes,
        /// then RESTORE with REPLACE. In finally, the copied dump is deleted and the share
        /// connection is closed.
        /// </summary>
        private void restoreMsSQLDatabaseFromNativeDump(SqlConnection con, string host, string port, string dbName, string fileName)
        {
            addDebug(string.Format("restoreMsSQLDatabaseFromNativeDump: instanceName = '{0}'",
                SqlUtils.GetMsSqlInstanceName(con)));

            RemoteWinConnection connection = null;
            string connectedFileName = null;

            try
            {
                long maxDbFileSize = -1;
                long maxDbLogFileSize = -1;
                getMssqlDbLimitsFromPsaDb(dbName, host, port, out maxDbFileSize, out maxDbLogFileSize);

                // For a remote server the dump is copied through the network share, and fileName
                // becomes the same random name in the server-side temporary folder. With temp
                // folder "E:\bak", share "\\srv\bak" and random name "abc.xyz", the copy goes to
                // \\srv\bak\abc.xyz and the server reads E:\bak\abc.xyz.
                if (!SqlUtils.IsLocalhostMSSQL(host))
                {
                    Dictionary<string, string> parameters = getDbServerParameters("mssql", host, port);

                    MsSqlDatabaseProvider mssqlProvider = new MsSqlDatabaseProvider();
                    try
                    {
                        if (!mssqlProvider.isNetworkShareDefined(parameters))
                        {
                            throw new BUException("MS SQL server backup settings are not defined.");
                        }

                        connection = mssqlProvider.openNetworkShareConnection(parameters);
                        string from = Path.Combine(
                                        mssqlProvider.getParameterValue("db_server_temp_backup_dir", parameters),
                                        Path.GetRandomFileName());
                        connectedFileName = Path.Combine(
                                mssqlProvider.getParameterValue("db_server_network_backup_dir", parameters), Path.GetFileName(from));
                        File.Copy(fileName, connectedFileName);
                        fileName = from;
                    }
                    catch (Exception e)
                    {
                        // The real cause goes only to the debug log; the caller receives a generic
                        // BUException.
                        addDebug(string.Format("Unable to copy the native dump file to the remote MS SQL server. Make sure you have MS SQL server backup settings configured properly at the server settings page."),
                        e.Message);
                        throw new BUException("Currently there is no ability to restore MS SQL database from the native dump. Contact your hosting provider to get the ability to restore databases from native dumps.");
                    }
                }

                string dataPath = null;
                string logPath = null;

                PSAUtils.GetSQLDataLocations(con, ref dataPath, ref logPath);

                if (dataPath == null || logPath == null)
                {
                    throw new Exception("Unable to obtain MS-SQL Data path.");
                }

                fileName = SqlUtils.FixPathStructure(fileName);

                // get db sizes of db files
                SqlCommand command = new SqlCommand("RESTORE FILELISTONLY FROM DISK='" + escapeSqlString(fileName) + "'", con);
                SqlDataReader reader = null;
                try
                {
                    reader = command.ExecuteReader();
                }
                catch (SqlException e)
                {
                    // Error number 3241 is turned into the explanatory message built here; every
                    // other SqlException propagates unchanged.
                    if (e.Number == 3241)
                    {
                        string msg = string.Format("MSSQL error {0} {1}" + Environment.NewLine +
                            "You attempt to restore a database from a backup created on a later version of SQL Server to an earlier version of SQL Server. You can only restore to the same or a later version of SQL Server. This is a SQL Server limitation.", e.Number, e.Message);
                        throw new Exception(msg);
                    }
                    else
                        throw;
                }

                long dbFileSize = 0;
                long dbLogFileSize = 0;
                string guids = "";
                // Each row gives a logical name (column 0), a physical name (column 1) and a type
                // (column 2). The sizes of the last D row and the last L row are kept. Each file
                // gets a MOVE to the log or data folder, named dbName_<32 hex digits> plus the
                // original extension, for example MOVE 'shop_data' TO 'D:\Data\shop_<hex>.mdf'.
                while (reader.Read())
                {
                    string type = reader["Type"].ToString();
                    long size = Int64.Parse(reader["Size"].ToString());
                    switch (type)
                    {
                        case "D":
                            dbFileSize = size;
                            break;
                        case "L":
                            dbLogFileSize = size;
                            break;
                    }
                    if (guids != "")
                    {
                        guids += ", ";
                    }
                    string newDirToPutGuidFileIn = (
                            reader.GetString(2).ToUpper() == "L"
                            ) ? logPath : dataPath;
                    guids += "MOVE '" + escapeSqlString(reader.GetString(0)) + "' TO '" +
                                        escapeSqlString(Path.Combine(newDirToPutGuidFileIn, dbName + "_" +
                                        Guid.NewGuid().ToString("N") + Path.GetExtension(reader.GetString(1)))) + "'";
                }
                reader.Close();

                // A limit applies only when it is positive. Sizes are bytes shown as whole
                // megabytes, so 5368709120 is shown as 5120Mb.
                if (maxDbFileSize > 0 && dbFileSize > maxDbFileSize)
                {
                    throw new BUException(string.Format("Unable to restore the Microsoft SQL database: '{0}': File size ({1}Mb) in backup is greater than the maximum allowed size: {2}Mb", dbName,
                        (dbFileSize / (1024 * 1024)), (maxDbFileSize / (1024 * 1024))));
                }

                if (maxDbLogFileSize > 0 && dbLogFileSize > maxDbLogFileSize)
                {
                    throw new BUException(string.Format("Unable to restore the Microsoft SQL database: '{0}': Log file size ({1}Mb) in backup is greater than the maximum allowed size: {2}Mb", dbName,
                        (dbLogFileSize / (1024 * 1024)), (maxDbLogFileSize / (1024 * 1024))));
                }

                // REPLACE overwrites an existing database with the same name. The timeout comes
                // from the configured ADO command timeout rather than the default.
                SqlCommand sqlCommand = new SqlCommand("RESTORE DATABASE [" + escapeSqlIdentifier(dbName) + "] FROM DISK='" + escapeSqlString(fileName) + "' WITH " + guids + ", REPLACE", con);
                sqlCommand.CommandTimeout = getADOCommandTimeout();
                sqlCommand.ExecuteNonQuery();
            }
            finally
            {
                // The copy made through the share is removed even when the restore fails.
                if (connectedFileName != null)
                {
                    FileUtils.TryDeleteFile(connectedFileName);
                }
                if (connection != null)
                {
                    try
                    {
                        // A failure to close the share connection is only logged at debug level,
                        // so it cannot hide an earlier exception.
                        connection.Dispose();
                    }
                    catch (Exception e)
                    {
                        addDebug(string.Format("Unable to close connection to {0}", connection.RemoteName), e.Message);
                    }
                }
            }
        }

        // As list of credenrials for db servers stored in database
        private Dictionary<string, string> getDbServerParameters(string type, string host, string port)
        {
            // Returns an empty dictionary when there is no matching server row or its
            // parameters_id is empty.
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            string paramenersId;

            using (PSASQLRecordSet dbserver = db.query("SELECT `parameters_id` FROM `DatabaseServers` WHERE `type` = '?' AND `host` = '?' AND `port` = '?'", type, host, port))
            {
                if (dbserver.next())
                {
                    paramenersId = dbserver["parameters_id"];
                    if (string.IsNullOrEmpty(paramenersId))
                    {
                        return parameters;
                    }
                }
                else
                {
                    return parameters;
                }
            }

            using (PSASQLRecordSet parameterSet = db.query("SELECT parameter, value FROM Parameters WHERE id = ?", paramenersId))
            {
                while (parameterSet.next())
                {
                    // If a parameter name repeats, the last row read wins.
                    parameters[parameterSet["parameter"]] = parameterSet["value"];
                }
            }

            return parameters;
        }

        // DB is saved only one copy for shared dbs, owned by first user of shared DB during backup
        // restore of such db means change owner of db to the first user,
        // when restoring second user of the same shared db we must check 'dbo' isn't mapped to others users
        // and try to restore link second user - dbo

        private void checkRestoredMsSqlUsers(SqlConnection connection, string dbName)
        {
            // ChangeDatabase switches the caller's shared connection to the restored database. Any
            // failure in the check produces only a warning and never fails the restore.
            try
            {
                connection.ChangeDatabase(dbName);
                List<string> usersList = new List<string>();

                // Get array of users in database which aren't linked with any SQL Server login
                SqlCommand sqlCommand = connection.CreateCommand();

                // Report lists database users that are not linked to any server login. Each one
                // then gets Auto_Fix on its own, and a failure for one user warns and moves on to
                // the next.
                sqlCommand.CommandText = "sp_change_users_login";
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.Parameters.Add("@Action", SqlDbType.VarChar, 10).Value = "Report";

                using (SqlDataReader reader = sqlCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        usersList.Add(reader["UserName"] as string);
                    }
                }

                foreach (string userName in usersList)
                {
                    try
                    {
                        addDebug(string.Format("Fix SQL server user-login link for {0}", userName));

                        // Try to fix such errors
                        SqlCommand sqlCommand2 = connection.CreateCommand();

                        sqlCommand2.CommandText = "sp_change_users_login";
                        sqlCommand2.CommandType = CommandType.StoredProcedure;
                        sqlCommand2.Parameters.Add("@Action", SqlDbType.VarChar, 10).Value = "Auto_Fix";
                        sqlCommand2.Parameters.Add("@UserNamePattern", SqlDbType.NVarChar, 128).Value = userName;
                        sqlCommand2.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        addWarning(string.Format("Unable to fix restored Microsoft SQL Server user {0}", userName), ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                addWarning("Unable to check restored Microsoft SQL Server users", ex.ToString());
            }
        }

        #region load services information

        public bool IsIisLoggingEnabled(string domainName)
        {
            // Nonzero exit throws. Otherwise logging counts as enabled when the word "true"
            // appears anywhere in the utility output.
            ExecUtils.ExecResult execResult = execExtUtil(AppCmdUtilPath, "list site " + ExecUtils.escapeCmdArgument(domainName) + " /text:logFile.enabled", null);
            if (execResult.ExitCode != 0)
            {
                throw new UtilExecutionException("Unable to check logging on domain '" + domainName
                    + "'. The call of appcmd.exe failed with an error: " + execResult.OutputString);
            }
            int check = execResult.OutputString.IndexOf("true");
            return (check >= 0);
        }

        public void DisableIisLogging(string domainName)
        {
            // The site name sits inside one escaped argument that sets logFile.enabled to False
            // and commits to applicationHost.
            ExecUtils.ExecResult execResult = execExtUtil(AppCmdUtilPath, "set config -section:system.applicationHost/sites " + ExecUtils.escapeCmdArgument("/[name='" + domainName + "'].logFile.enabled:False") + " /commit:apphost", null);
            if (execResult.ExitCode != 0)
            {
                throw new UtilExecutionException("Unable to disable logging on domain '" + domainName
                    + "'. The call of appcmd.exe failed with an error: " + execResult.OutputString);
            }

            // Polls up to 10 times at 500 ms intervals, about 5 seconds, until the check reports
            // disabled. If logging is still enabled after that, the method returns without error.
            for (int i = 0; i < 10; i++)
            {
                if (!IsIisLoggingEnabled(domainName))
                {
                    break;
                }
                Thread.Sleep(500);
            }
        }

        public void EnableIisLogging(string domainName)
        {
            // Same command as DisableIisLogging with True; no polling follows the change.
            ExecUtils.ExecResult execResult = execExtUtil(AppCmdUtilPath, "set config -section:system.applicationHost/sites " + ExecUtils.escapeCmdArgument("/[name='" + domainName + "'].logFile.enabled:True") + " /commit:apphost", null);
            if (execResult.ExitCode != 0)
            {
                throw new UtilExecutionException("Unable to enable logging on domain '" + domainName
                    + "'. The call of appcmd.exe failed with an error: " + execResult.OutputString);
            }
        }
        #endregion
    }
}
