/*
 * Fills the dump's server description: the description from the dump parameters, the OS type fixed
 * to Windows together with the running OS version string, the machine name, the control panel type
 * and trimmed build version, the product directories, and a server id taken from the admin
 * client's guid. It then calls getAndEmbedData for the server object type.
 */
using System;
using psadumpagent;

namespace psa9dumpagent
{
    class ServerInfoDumpObject : PSADumpObject
    {
        private psadumpschema.DumpInfo m_dumpInfo;

        public ServerInfoDumpObject(Psa9DumpAgent dumpAgent, psadumpschema.Admin owner, psadumpschema.DumpInfo dumpInfo)
            : base(dumpAgent, owner)
        {
            m_dumpInfo = dumpInfo;
        }

        public override void dump()
        {
            DumpEnv.addDebug("Server info dump started");

            doServerInfoDump();

            DumpEnv.addDebug("Server info dump finished");            
        }

        private void doServerInfoDump()
        {
            m_dumpInfo.description = DumpEnv.Params.m_description;

            m_dumpInfo.OsDescription = new psadumpschema.OsDescription();
            m_dumpInfo.OsDescription.type = new psadumpschema.Types.OsDescriptionEntity(psadumpschema.Types.OsDescription.Windows);
            m_dumpInfo.OsDescription.version = Environment.OSVersion.VersionString;

            m_dumpInfo.HostDescription = new psadumpschema.HostDescription();
            m_dumpInfo.HostDescription.NetbiosName = Environment.MachineName;

            m_dumpInfo.CpDescription = new psadumpschema.CpDescription();
            m_dumpInfo.CpDescription.type = "Zalnotor";
            // Trim removes any surrounding whitespace from the reported build version.
            m_dumpInfo.CpDescription.version = PsaFactory.Psafactory.psa.BuildVersion.Trim();

            // Directories
            m_dumpInfo.CpDescription.Directories = new psadumpschema.Directories();
            m_dumpInfo.CpDescription.Directories.vhosts = DumpEnv.VHostDir;
            m_dumpInfo.CpDescription.Directories.ProductRoot = CommonEnv.RootDir;
            m_dumpInfo.CpDescription.Directories.ProductData = CommonEnv.DataDir;

            // Only the first row returned is read; when there is no row, or its guid is empty,
            // serverId is set to null rather than to an empty string.
            using (PSASQLRecordSet guidRS = Db.query("SELECT guid FROM clients WHERE type='admin'"))
            {
                if (guidRS.next() && !string.IsNullOrEmpty(guidRS[0]))
                    m_dumpInfo.serverId = guidRS[0];
                else
                    m_dumpInfo.serverId = null;
            }

            getAndEmbedData(m_dumpInfo, CommonEnv.BackupObjectType.Server, null, null);
        }
    }
}
