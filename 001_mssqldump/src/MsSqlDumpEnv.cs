using System;
using psadumpagent;

namespace mssqldump
{
    /// <summary>
    /// The dump env of one database dump: its log and repository in the session folder. No panel
    /// object is dumped, so it has no agent and no panel structure, and the dump has no owner.
    /// </summary>
    class MsSqlDumpEnv : DumpEnv
    {
        public MsSqlDumpEnv(DumpParams _params)
            : base(_params) { }

        protected override void init(DumpParams _params)
        {
            _params.m_backupOwnerGuid = _params.m_backupOwnerGuid ?? Guid.Empty.ToString();
            base.init(_params);
        }

        public override Tuple<ulong, ulong> CalculateBackupSize(bool incrementalBackup, bool backupToFtp) { throw new NotSupportedException(); }
        public override string getBackupMainXmlFilename() { throw new NotSupportedException(); }
        protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator) { throw new NotSupportedException(); }
        protected override PsaStructure getPsaStructure() { throw new NotSupportedException(); }
    }
}
