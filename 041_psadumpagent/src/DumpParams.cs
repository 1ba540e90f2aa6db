/*
 * Holds the options for one dump run as public fields with defaults: which kinds of content to
 * dump, the domains, clients and resellers to include or exclude, repository and export settings,
 * and extension data. Callers set most of these fields directly. The few properties either wrap
 * those fields or read the extension tuple.
 */
using System;
using System.Collections.Generic;
using Tuple4 = System.Tuple<string, System.Collections.Generic.List<string>, string, System.Collections.Generic.List<string>, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>>;

namespace psadumpagent
{
    public class DumpParams : CommonParameters
    {
        public enum DestinationType : byte
        {
            Undefined,
            Smb
        }


        public string m_backupProfileName;
        public string m_description                     = "";
        public string m_backupProfileId                 = "";
        public string m_incrementalCreationDate;
        public string m_lastIncrementFile;
        public string m_lastIndexPath                   = "";
        public string m_backupOwnerGuid;
        public string m_backupOwnerType;
        public bool m_dumpSkinContent;

        public DumpConfigurationMode m_dumpConfigurationMode;
        public string m_mysqlDumpBinaryPath;
        public ExportTarget ExportTarget;

        public string m_repositoryUrl;
        public string m_repositoryLogin;
        public string m_repositoryPassword;
        public bool m_FTPPassiveMode;

        public bool m_dumpDomainContent = true;
        public bool m_dumpMailContent = true;
        public bool m_dumpDBContent = true;
        /// <summary>
        /// The include and exclude lists start empty rather than null, so callers can add to them
        /// directly.
        /// </summary>
        public List<string> m_domains = new List<string>();
        public List<string> m_clients = new List<string>();
        public List<string> m_resellers = new List<string>();
        public List<string> m_excludeDomains = new List<string>();
        public List<string> m_excludeClients = new List<string>();
        public List<string> m_excludeResellers = new List<string>();
        public List<string> m_excludePatterns = new List<string>();
        /// <summary>
        /// Internal, so code outside the assembly can read it only through DumpAll.
        /// </summary>
        internal bool m_dumpAll = false;
        public bool m_dumpServerInfo;
        public bool m_dumpAdminInfo;
        public bool DumpLicense { get; set; }
        public long m_splitSize = -1;
        public string m_sessionPath;
        /// <summary>
        /// The default is read from BackupConfig.DumpMsSqlToScript each time an instance is
        /// created; existing instances keep the value they got then.
        /// </summary>
        public DumpMsSqlFormat m_msSqlDumpFormat = BackupConfig.DumpMsSqlToScript ? DumpMsSqlFormat.Script : DumpMsSqlFormat.Binary;
        public DumpMailContentMode m_dumpMailContentMode = DumpMailContentMode.Independent;
        public bool m_donnotCompress; // do not compress packages
        public bool m_suspend;
        public bool m_keepLocalBackup;
        public bool m_keepLocalBackupIfExportFailed;
        public string m_extensionContextFile;
        public string m_extensionId; // string representation of Guid type
        /// <summary>
        /// The setter is public but the getter is private, so callers read the tuple only through
        /// the four wrappers below, and each wrapper returns null while no tuple is set.
        /// </summary>
        public Tuple4 ExtensionData { private get; set; }
        public string ExtensionName { get { return ExtensionData?.Item1; } }
        public List<string> ExtensionMarkers { get { return ExtensionData?.Item2; } }
        public List<string> ExtensionIncludeFiles { get { return ExtensionData?.Item4; } }
        public Dictionary<string, List<string>> ExtensionIncludeDatabases { get { return ExtensionData?.Item5; } }

        public DumpParams()
        {
            // Auto-properties already default to false, so this line only states the default
            // explicitly.
            ConfigurationOnly = false;
        }


        public bool ConfigurationOnly { get; set; }

        public bool DumpAll { get { return m_dumpAll; } }

        public List<string> Domains { get { return m_domains; } }

        public List<string> Clients { get { return m_clients; } }

        public List<string> Resellers { get { return m_resellers; } }
    }
}
