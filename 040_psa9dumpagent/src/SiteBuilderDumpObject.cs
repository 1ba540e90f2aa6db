/*
 * Produces SiteBuilder archives by running a PHP backup utility under the product root, either for
 * one site or for the server settings, and adds the resulting zip to the dump content. dump()
 * picks the mode from the owner type. It does nothing in configuration-only, mail-only or
 * database-only dumps, and nothing when the utility file is missing. The nested builder turns
 * option values into a command line. The utility is given a temporary file name, and the archive
 * is then taken from that name plus .zip. Both paths are deleted afterwards, whether or not the
 * run succeeded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using psadumpschema;
using psadumpagent;
using ixvarel;

namespace psa9dumpagent
{
    internal sealed class SiteBuilderDumpObject : PSADumpObject
    {
        private const string c_siteBuilderDumpExtension = ".zip";
        private Phosting m_phosting;

        /// <summary>
        /// Collects utility options in a dictionary with one value per option name; setting a
        /// property again replaces the earlier value.
        /// </summary>
        private class BackupUtilityCommandLineBuilder
        {
            private const string c_backupUtilityRelativePath = @"sb\utils\bru.php";
            private Dictionary<string, string> m_args = new Dictionary<string, string>();
            
            internal enum Target : byte
            {
                Site = 0,
                Server = 1
            };

            public BackupUtilityCommandLineBuilder ()
            {
                // A null value stands for a bare flag, so backup is emitted as --backup with no
                // value.
                m_args.Add("backup", null);
                m_args.Add("log", "stdout");
            }

            public Target DumpType
            {
                set
                {
                    // Values other than the two enum members leave target unset.
                    switch(value)
                    {
                        case Target.Site: 
                            m_args["target"] = "site";
                            break;
                        case Target.Server:
                            m_args["target"] = "server_settings";
                            break;
                    }
                }
            }

            public string SiteUuid
            {
                set
                {
                    // Empty ids are rejected, so a site whose phosting has no SiteBuilder id makes
                    // dumpSite throw before the utility runs.
                    if (String.IsNullOrEmpty(value))
                    {
                        throw new System.ArgumentException("Site UUID is null or empty string");
                    }
                    m_args["uuid"] = value;
                }
            }

            public string ResultFile
            {
                get
                {
                    // Reading the result file before it has been set is an error.
                    if (!m_args.ContainsKey("file"))
                    {
                        throw new System.InvalidOperationException("Result file name is not specified");
                    }
                    return m_args["file"];
                }
                set
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        throw new System.ArgumentException("Result file is null or empty string");
                    }
                    m_args["file"] = value;
                }
            }

            /// <summary>
            /// Starts with the escaped utility path and appends each option: options with a value
            /// as --name=escaped value, null ones as --name. With the Site target and a uuid set,
            /// the options are --backup, --log=stdout, --target=site and --uuid= followed by the
            /// escaped id.
            /// </summary>
            public string GetCommandLine()
            {
                StringBuilder sb = new StringBuilder(ExecUtils.escapeCmdArgument(Path.Combine(CommonEnv.RootDir, c_backupUtilityRelativePath)));

                foreach (string currentParam in m_args.Keys)
                {
                    if(null != m_args[currentParam])
                    {
                        sb.AppendFormat(" --{0}={1}", currentParam, ExecUtils.escapeCmdArgument(m_args[currentParam]));
                    }
                    else
                    {
                        sb.AppendFormat(" --{0}", currentParam);
                    }
                }

                return sb.ToString();
            }

            public bool IsBackupUtilExists()
            {
                return File.Exists(Path.Combine(CommonEnv.RootDir, c_backupUtilityRelativePath));
            }
        };

        public SiteBuilderDumpObject(Psa9DumpAgent dumpAgent, Server owner)
            : base(dumpAgent, owner)
        {
        }

        /// <summary>
        /// Only this constructor sets m_phosting, which dumpSite reads. The server constructor
        /// leaves it null, and dumpServer attaches its archive to the owner instead.
        /// </summary>
        public SiteBuilderDumpObject(Psa9DumpAgent dumpAgent, Site owner, Phosting phosting)
            : base(dumpAgent, owner)
        {
            m_phosting = phosting;
        }

        public override void dump()
        {
            if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyMail && !DumpEnv.OnlyDatabase)
            {
                if (Owner is Site)
                {
                    dumpSite();
                }
                else if (Owner is Server)
                {
                    dumpServer();
                }
            }
        }

        private void dumpSite()
        {
            BackupUtilityCommandLineBuilder cmdLineBuilder = new BackupUtilityCommandLineBuilder();

            if (!cmdLineBuilder.IsBackupUtilExists())
            {
                DumpEnv.addDebug("Unable to find SiteBuilder backup utility to create domain backup.");
                return;
            }

            cmdLineBuilder.DumpType = BackupUtilityCommandLineBuilder.Target.Site;
            cmdLineBuilder.SiteUuid = m_phosting.siteBuilderSiteId;
            cmdLineBuilder.ResultFile = CommonEnv.GetTempFileName("sbdo-dst-result");

            // A file already at the temporary name is removed before the utility runs.
            if(File.Exists(cmdLineBuilder.ResultFile))
            {
                FileUtils.TryDeleteFile(cmdLineBuilder.ResultFile);
            }

            try
            {
                runSiteBuilderBackup(cmdLineBuilder);
                // The archive is read from the result name with .zip appended and attached to the
                // site's phosting.
                addFileToContent(m_phosting, psadumpschema.Types.CidType.cid_sbdsite, cmdLineBuilder.ResultFile+c_siteBuilderDumpExtension, Owner, "sb_site");
            }
            finally
            {
                saftyRemoveFile(cmdLineBuilder.ResultFile);
                saftyRemoveFile(cmdLineBuilder.ResultFile + c_siteBuilderDumpExtension);
            }
        }

        private void dumpServer()
        {
            BackupUtilityCommandLineBuilder cmdLineBuilder = new BackupUtilityCommandLineBuilder();

            if (!cmdLineBuilder.IsBackupUtilExists())
            {
                DumpEnv.addDebug("Unable to find SiteBuilder backup utility to create server backup.");
                return;
            }

            cmdLineBuilder.DumpType = BackupUtilityCommandLineBuilder.Target.Server;
            cmdLineBuilder.ResultFile = CommonEnv.GetTempFileName("sbdo-dsr-result");

            if(FileUtils.IsFileExists(cmdLineBuilder.ResultFile))
            {
                FileUtils.DeleteFile(cmdLineBuilder.ResultFile);
            }

            try
            {
                runSiteBuilderBackup(cmdLineBuilder);
                // The server archive is attached to the owner itself, since no phosting exists in
                // this mode.
                addFileToContent(Owner, psadumpschema.Types.CidType.cid_sbdserver, cmdLineBuilder.ResultFile+c_siteBuilderDumpExtension, Owner, "sb_server");
            }
            finally
            {
                saftyRemoveFile(cmdLineBuilder.ResultFile);
                saftyRemoveFile(cmdLineBuilder.ResultFile + c_siteBuilderDumpExtension);
            }
        }

        private void saftyRemoveFile(string filename)
        {
            if (File.Exists(filename))
            {
                FileUtils.TryDeleteFile(filename);
            }
        }

        private void runSiteBuilderBackup(BackupUtilityCommandLineBuilder commandLineBuilder)
        {
            // The utility's output is only logged at debug level; it is not inspected here.
            string ouput = DumpEnv.execPhpUtil(commandLineBuilder.GetCommandLine());
            DumpEnv.addDebug(String.Format("SiteBuilder backup utility ouput: {0}", ouput));
        }
    }
}
