/*
 * Finds a local SmarterMail installation and exposes it as a mail server provider for migration.
 * Discovery is static and runs once: GetInstallDir checks the registry install path and then the
 * Windows service entries. Along the way loadVersion reads the SmarterMail assembly's version and
 * fills the shared namespace and message-flag tables. GetMailRootDir builds on GetInstallDir, and
 * domain and account folders are resolved under the domain list. An AssemblyResolve hook loads
 * SmarterMail's own DLLs from the install directory, and CloseObjects can restart the SmarterMail
 * service when the work is done.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

using MailMsgMigrMng;
using Microsoft.Win32;
using System.Xml;
using System.Management;
using ForeignMigratorCore;


namespace SmarterMailmailsrvprovider
{
    public sealed partial class SmarterMailSrvProvider : MailSrvProvider
    {
        /// <summary>
        /// Null means discovery has not run yet. Empty means it ran and found nothing. Any other
        /// value is the folder whose assembly version was loaded.
        /// </summary>
        private static string m_installDir;
        private static string m_mailRootDir;
        private static string m_version;
        /// <summary>
        /// Used in loadVersion to choose the namespace and the flag names.
        /// </summary>
        private static System.Version m_smarterMailVersion;
        private static string m_smarterMailNamespace;
        /// <summary>
        /// Maps each IMAP flag to the member name SmarterMail uses for it. The spelling depends on
        /// the detected version, so it is rebuilt on every loadVersion call.
        /// </summary>
        private static Dictionary<CIMAP4MailMessageFlags, string> m_smarterMailMessageFlags;
        private static string m_serviceName;
        private static RegistryKey m_baseRegistryKey;
        /// <summary>
        /// Built on first use by resolveHandler. It maps each assembly full name found in the
        /// install directory to its file path, and the path is replaced by the loaded Assembly once
        /// loaded.
        /// </summary>
        private static Hashtable m_assemblies;
        const string SERVICE_PATH = @"SYSTEM\CurrentControlSet\Services";
        const string MAILCONFIG_FILE = "mailConfig.xml";
        const string SMARTER_PATH = @"SOFTWARE\SmarterTools\SmarterMail";
        /// <summary>
        /// Gates the service restart in CloseObjects. The constructor sets it to false.
        /// </summary>
        private bool m_doRestart;
        /// <summary>
        /// Caches the first SmarterMail assembly path found. Null means none has been found yet.
        /// </summary>
        private static string m_assemblePath;

        /// <summary>
        /// Runs once per AppDomain, before any instance or static member is used, so the flag
        /// table, registry view and resolve hook are ready before discovery starts.
        /// </summary>
        static SmarterMailSrvProvider()
        {
            m_smarterMailMessageFlags = new Dictionary<CIMAP4MailMessageFlags, string>();
            // Opens the 32-bit registry view, so lookups on 64-bit Windows read the WOW6432Node
            // entries.
            m_baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            m_assemblePath = null;
            // Without this hook, types loaded from the SmarterMail assembly could fail to bind the
            // other DLLs they reference in the install directory.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(resolveHandler);
        }
        /// <summary>
        /// The provider declares support for mail data, calendars and the global address list.
        /// Creating an instance also triggers the one-time static discovery.
        /// </summary>
        public SmarterMailSrvProvider() : base( MailSrvProviderFlags.Data | 
                                          MailSrvProviderFlags.Calendar | 
                                         MailSrvProviderFlags.GAL )
        {
            this.m_doRestart = false;
            GetInstallDir();
        }

        /// <summary>
        /// Returns null, so other resolvers or the default failure apply, until discovery has run
        /// and found an install directory. The m_installDir null check keeps the hook from starting
        /// discovery itself.
        /// </summary>
        static System.Reflection.Assembly resolveHandler(object sender, ResolveEventArgs args)
        {
            MailLogger.Debug("SmarterMailSrvProvider::ResolveHandler", args.Name);
            if (args.Name != null && SmarterMailSrvProvider.m_installDir != null && GetInstallDir() != string.Empty)
            {
                try
                {
                    if (m_assemblies == null)
                    {
                        m_assemblies = new Hashtable();
                        // Every file in the directory is tried, not only .dll files. Files that
                        // are not assemblies throw BadImageFormatException, which is dropped
                        // silently, while other errors are logged through IgnoreError.
                        string[] dlls = System.IO.Directory.GetFiles(GetInstallDir());
                        foreach (string file in dlls)
                        {
                            try
                            {
                                m_assemblies.Add(AssemblyName.GetAssemblyName(file).FullName, file);
                            }
                            catch (Exception e)
                            {
                                if (!(e is BadImageFormatException))
                                    MailLogger.IgnoreError(e);
                            }
                        }
                    }
                    if (m_assemblies.Count > 0)
                    {
                        foreach (string filestrname in m_assemblies.Keys )
                        {
                            // Matches when the requested name contains a cached full name as a
                            // substring. The exact full name, including version and public key
                            // token, must therefore appear.
                            if (args.Name.IndexOf(filestrname) >= 0)
                            {
                                Object filename = m_assemblies[filestrname]; 
                                // A second request for the same assembly returns the cached
                                // Assembly instead of loading it again.
                                if(filename is System.Reflection.Assembly)
                                    return ( filename as Assembly);

                                filename = Assembly.LoadFrom(filename as string);
                                if (filename != null)
                                {
                                    m_assemblies[filestrname] = filename;
                                }

                                return ( filename as Assembly);
                            }
                        }
                     }
                 }
                catch (Exception e)
                {
                    MailLogger.Debug("SmarterMailSrvProvider::ResolveHandler", e.Message);
                }
            }
            return null;
        }
        /// <summary>
        /// Once a path is cached, later calls return it whatever smpath is passed. MailStore.dll is
        /// preferred over MailService.exe. Null is returned when neither file exists.
        /// </summary>
        static string getSmarterMailTypeAssemble(string smpath)
        {

            if (m_assemblePath != null)
                return m_assemblePath;
            
            if (File.Exists(Path.Combine(smpath, "MailStore.dll")))
            {
                m_assemblePath = Path.Combine(smpath, "MailStore.dll");
            }
            else if (File.Exists(Path.Combine(smpath, "MailService.exe")))
            {
                m_assemblePath = Path.Combine(smpath, "MailService.exe");
            }
            return m_assemblePath;
        }
        /// <summary>
        /// Returns false without changing any state when no SmarterMail assembly is found under
        /// smpath. On success it records the version, namespace and flag names and sets
        /// m_installDir to smpath.
        /// </summary>
        static bool loadVersion(string smpath)
        {
            string path = getSmarterMailTypeAssemble(smpath);


            if (path != null)
            {
                    // Reads only the assembly metadata, so no code from the file is loaded here.
                    AssemblyName newMs = AssemblyName.GetAssemblyName(path);

                    m_version = newMs.FullName;

                    m_smarterMailVersion = newMs.Version;
                // Versions below 11 use lower-case "is" member names and the long namespace. For
                // example, 10.4 maps Seen to "isSeen".
                if (m_smarterMailVersion.Major < 11)
                {
                    // old version
                    m_smarterMailNamespace = "SmarterTools.SmarterMail.MailStore";
                    m_smarterMailMessageFlags.Clear();
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Seen, "isSeen");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Answered, "isReplied");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Flagged, "isFlagged");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Draft, "isDraft");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Deleted, "isDeleted");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Forwarded, "isForwarded");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.ReceiptChecked, "isReceiptChecked");
                }
                else if (m_smarterMailVersion < new System.Version(11, 7))
                {
                    // new version
                    m_smarterMailNamespace = "MailStore";
                    m_smarterMailMessageFlags.Clear();
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Seen, "IsSeen");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Answered, "IsReplied");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Flagged, "IsFlagged");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Draft, "IsDraft");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Deleted, "IsDeleted"); 
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Forwarded, "IsForwarded");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.ReceiptChecked, "isReceiptChecked");
                }
                else
                {
                    // new version
                    m_smarterMailNamespace = "MailStore";
                    m_smarterMailMessageFlags.Clear();
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Seen, "IsSeen");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Answered, "IsReplied");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Flagged, "IsFlagged");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Draft, "IsDraft");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Deleted, "IsDeleted");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.Forwarded, "IsForwarded");
                    m_smarterMailMessageFlags.Add(CIMAP4MailMessageFlags.ReceiptChecked, "IsReceiptChecked");
                }
                m_installDir = smpath;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Setting m_installDir to empty before the lookup makes the whole search run at most once,
        /// even when it fails or throws. The registry InstallPath is tried first, using its Service
        /// subfolder. The service scan then runs regardless, and a matching service entry can
        /// replace m_installDir and also supplies m_serviceName.
        /// </summary>
        static string GetInstallDir()
        {
            if (m_installDir == null)
            {
                m_installDir = string.Empty;
                try
                {
                    using (RegistryKey reg_service = SmarterMailSrvProvider.m_baseRegistryKey.OpenSubKey(SMARTER_PATH, false))
                    {
                        if (reg_service != null)
                        {
                            string tmpDir = reg_service.GetValue("InstallPath") as string;
                            if (tmpDir != null && tmpDir != string.Empty)
                            {
                                if (System.IO.Directory.Exists(tmpDir))
                                {
                                    // The return value is ignored here. If this fails,
                                    // m_installDir stays empty and only the service scan can set
                                    // it.
                                    loadVersion(Path.Combine(tmpDir, "Service"));
                                }
                            }
                        }
                    }
                    using (RegistryKey reg_service = SmarterMailSrvProvider.m_baseRegistryKey.OpenSubKey(SERVICE_PATH, false))
                    {
                        if (reg_service != null)
                        {
                            string[] regKeyNames = reg_service.GetSubKeyNames();
                            foreach (string regKey in regKeyNames)
                            {
                                try
                                {
                                    using (RegistryKey keyService = reg_service.OpenSubKey(regKey, false))
                                    {
                                        if (keyService != null)
                                        {
                                            object val = keyService.GetValue("ImagePath");
                                            string image = null;
                                            if (val != null)
                                                image = val as string;
                                            // The ImagePath match is case-insensitive. Quotes are
                                            // removed so that a quoted path such as
                                            // "C:\SM\Service\MailService.exe" becomes
                                            // C:\SM\Service.
                                            if (image != null && image.ToUpper().IndexOf("MAILSERVICE.EXE") >= 0)
                                            {
                                                image = image.Replace("\"", string.Empty);
                                                image = Path.GetDirectoryName(image);

                                                // Scanning stops at the first matching service whose
                                                // folder loads a version. Its DisplayName becomes
                                                // the name later used with ServiceController.
                                                if (image.Length > 0 && loadVersion(image))
                                                {
                                                    val = keyService.GetValue("DisplayName");
                                                    if (val != null)
                                                        m_serviceName = val as string;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    MailLogger.Debug("SmarterMailSrvProvider::GetInstallDir", e.Message);
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    MailLogger.Debug("SmarterMailSrvProvider::GetInstallDir", ex.Message);
                }
            }
            return (m_installDir);
        }
        /// <summary>
        /// Uses the same run-once pattern as GetInstallDir. Empty means there is no install
        /// directory or the lookup threw.
        /// </summary>
        static string GetMailRootDir()
        {
            if (m_mailRootDir == null)
            {
                m_mailRootDir = string.Empty;
                try
                {
                    string installDir = GetInstallDir();
                    if (installDir != string.Empty)
                    {
                        string configFile = System.IO.Path.Combine(installDir, MAILCONFIG_FILE);
                        if (System.IO.File.Exists(configFile))
                        {
                            using (FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read))
                            {
                                XmlTextReader xr = new XmlTextReader(fs);
                                // Clearing the resolver keeps the reader from fetching external
                                // DTDs or entities referenced by the config file.
                                xr.XmlResolver = null;
                                while (xr.Read())
                                {
                                    if (xr.NodeType == XmlNodeType.Element)
                                    {
                                        if (xr.Name == "rootMailPath")
                                        {
                                            installDir = xr.ReadElementString();
                                            // If the rootMailPath folder does not exist, the loop
                                            // keeps reading later elements.
                                            if (System.IO.Directory.Exists(installDir))
                                            {
                                                m_mailRootDir = installDir;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The fallback uses the local installDir. By then it holds the text of the
                        // last rootMailPath element read, or the install directory if there was
                        // none.
                        if (m_mailRootDir == string.Empty)
                            m_mailRootDir = installDir;
                    }
                }
                catch (System.Exception ex)
                {
                    MailLogger.Debug("SmarterMailSrvProvider::GetMailRootDir", ex.Message);
                }
            }
            return m_mailRootDir;
        }
        /// <summary>
        /// Reloads the domain list on every call. Callers that resolve many domains can pass a list
        /// to the overload instead.
        /// </summary>
        private string getDomainDir(string domain)
        {
            List<SmDomainInfo> dirs = loadDomainInfo();
            return getDomainDir(domain, dirs);
        }
        /// <summary>
        /// Matching is case-insensitive and also accepts a disabled entry. For example,
        /// "Example.com" matches "example.com" or "example.com.disabled". The first match in list
        /// order wins. A null list or no match throws MailSrvProviderException.
        /// </summary>
        private string getDomainDir(string domain, List<SmDomainInfo> dirs)
        {
            string domainName = domain.ToLower();
            string domainNameDisabled = domainName + ".disabled";

            if (dirs != null)
            {
                for (int i = 0; i < dirs.Count; i++)
                {
                    if (dirs[i].Domain.ToLower() == domainName || dirs[i].Domain.ToLower() == domainNameDisabled)
                    {
                        return dirs[i].Directory;
                    }
                }
            }
            throw new MailSrvProviderException( string.Format("Cannot find domain folder for domain '{0}'!", domain ) );
        }
        private string getMailAccountDir(CMailAccount mailAccount)
        {
            return Path.Combine(Path.Combine(getDomainDir(mailAccount.DomainName), "users"), mailAccount.UserNameWithoutDomain);
        }

        #region WEB

        /// <summary>
        /// Reports installed only when a mail root could be derived, which requires a discovered
        /// install directory.
        /// </summary>
        public override bool Installed
        {
            get
            {
                return GetMailRootDir() != string.Empty;
            }
        }

        /// <summary>
        /// Holds the full assembly name from loadVersion, not just the version number. It is empty
        /// before discovery succeeds.
        /// </summary>
        public override string Version
        {
            get
            {
                if (m_version == null)
                    return string.Empty;
                return m_version;
            }
        }

        public override string IdString
        {
            get
            {
                return "SmarterMail";
            }
        }

        /// <summary>
        /// For example, this gives "SmarterMail v." followed by the full assembly name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return string.Format("{0} v.{1}", this.IdString, this.Version);
            }
        }
        public override int Priotity
        {
            get
            {
                return 30;
            } 
        }
        /// <summary>
        /// Reading MainModule can throw, for instance when access is denied or the bitness differs.
        /// The fallback asks WMI for every process and matches it by PID. An empty string means
        /// neither way gave a path.
        /// </summary>
        private string GetProcessMainModulePath(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch (Exception)
            {
                string sWmiQueryFormat = "SELECT ExecutablePath, ProcessID FROM Win32_Process";
                ManagementObjectSearcher ObjectSearcher = new ManagementObjectSearcher(sWmiQueryFormat);
                            foreach (ManagementObject objManagement in ObjectSearcher.Get())
                {
                    object oPID = objManagement["ProcessID"];
                    object oPath = objManagement["ExecutablePath"];

                    // ExecutablePath can be null for processes WMI cannot inspect. Those entries
                    // are skipped before the PID comparison.
                    if ( (oPath != null))
                    {
                        if (oPID.ToString() == process.Id.ToString())
                        {
                            return oPath.ToString();
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Does nothing unless a service name was found during discovery and a restart was
        /// requested. It restarts the service only if it is currently running.
        /// </summary>
        public override void CloseObjects()
        {
            if (m_serviceName != null && m_doRestart)
            {
                try
                {
                    MailLogger.Debug("check service", m_serviceName);
                    using (ServiceController service = new ServiceController(m_serviceName))
                    {
                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            MailLogger.Debug("stop service", m_serviceName);
                            service.Stop();
                            // TimeSpan(0,0,30,0) is 30 minutes. A timeout throws, the outer catch
                            // logs it, and the service is then not started again.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30, 0));

                            try
                            {
                                // After the service reports Stopped, it waits up to 30 seconds for
                                // a MAILSERVICE process whose path contains the install directory.
                                // Only the first such process is waited on, because both branches
                                // break.
                                Process[] processes = Process.GetProcessesByName("MAILSERVICE");
                                for (int i = 0; i < processes.Length; i++)
                                {
                                    string processPath = GetProcessMainModulePath(processes[i]);
                                    if (processPath.ToLower().IndexOf(SmarterMailSrvProvider.GetInstallDir().ToLower()) >= 0)
                                    {
                                        MailLogger.Debug("Wait for shutdown process", m_serviceName);
                                        if (processes[i].WaitForExit(30000))
                                        {
                                            MailLogger.Debug("Smarter mail process is not still shutdown", m_serviceName);
                                            break;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                MailLogger.Debug("SmarterMailSrvProvider::CloseObjects->check processes", ex.ToString());
                            }
                            MailLogger.Debug("start service", m_serviceName);
                            service.Start();
                            MailLogger.Debug("service started", m_serviceName);
                            // Gives the service 10 seconds to come up before returning to the
                            // caller.
                            System.Threading.Thread.Sleep(10000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MailLogger.Debug("SmarterMailSrvProvider::CloseObjects", ex.Message);
                }
            }
        }

        /// <summary>
        /// Throws a connect exception when no mail root was found, so callers fail before touching
        /// any folders.
        /// </summary>
        private void CheckProvider()
        {
            if (GetMailRootDir() == string.Empty)
            {
                throw new MailSrvProviderConnectException("Can not find SmarterMail dir");
                
            }
        }

        /// <summary>
        /// Loads the detected SmarterMail assembly and returns the named type. GetType is called
        /// with throwOnError true, so a missing type throws rather than returning null. Names must
        /// be fully qualified, typically under m_smarterMailNamespace.
        /// </summary>
        private Type getSmarterMailType(string name)
        {
            CheckProvider();
            Assembly assm = AssemblyLoader.LoadAssembly(getSmarterMailTypeAssemble( GetInstallDir()));
            return assm.GetType(name,true);
        }
        /// <summary>
        /// An account exists when its folder under the domain's users directory exists. An unknown
        /// domain throws from getDomainDir rather than returning false.
        /// </summary>
        protected override bool DoCheckAccount(CMailAccount mailAccount)
        {
            CheckProvider();
            return System.IO.Directory.Exists(getMailAccountDir(mailAccount));
        }
        #endregion
    }
}
