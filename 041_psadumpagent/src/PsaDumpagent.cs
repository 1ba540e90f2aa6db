using System.Collections.Generic;
using psadumpschema;

namespace psadumpagent
{
	/// <summary>
	/// A dump agent: reads the panel's objects into the dump's schema objects. DumpEnv.Dump calls
	/// it and saves what it fills in.
	/// </summary>
	public abstract class PsaDumpagent
	{
		private readonly DumpEnv m_dumpEnv;
		private readonly FileNameStructureCreator m_fsCreator;

		protected PsaDumpagent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
		{
			m_dumpEnv = dumpEnv;
			m_fsCreator = fsCreator;
		}

		public DumpEnv DumpEnv
		{
			get { return m_dumpEnv; }
		}

		public FileNameStructureCreator FsCreator
		{
			get { return m_fsCreator; }
		}

		public PSASQLDatabase Db
		{
			get { return m_dumpEnv.db; }
		}

		public virtual ContentBuilder CreateContentBuilder()
		{
			return new ContentBuilder(m_dumpEnv, m_fsCreator);
		}

		/// <summary>
		/// The agent-name of the dump: the name of the agent's assembly.
		/// </summary>
		public virtual string getAgentName()
		{
			return GetType().Assembly.GetName().Name;
		}

		/// <summary>
		/// The version of the dump format the agent writes.
		/// </summary>
		public abstract string getDumpVersion();

		/// <summary>
		/// The kind of system the dump is made for; a restore elsewhere fails.
		/// </summary>
		public abstract string getDumpFormat();

		public abstract void dumpAdmin(Admin admin);

		public abstract List<Reseller> dumpResellers(string[] resellerLogins);

		public abstract List<Client> dumpClients(string[] clientLogins);

		public abstract List<Domain> dumpDomains(string[] domainNames, IDomainOwner schemaOwner);

		public abstract void dumpServerSettings(MigrationDump dump);

		public abstract void dumpServerInfo(MigrationDump dump);

		public abstract void suspendDomain(string domainName);

		public abstract void unsuspendDomain();

		public abstract void WaitForMailContentSave();
	}
}
