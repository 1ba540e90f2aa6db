/*
 * Base for the dumpers: it requires a non-null agent, reads the agent's DumpEnv and Db on each
 * access, and creates one ContentBuilder per dumper at construction.
 */
using psadumpagent;

namespace psa9dumpagent.Dumpers
{
	abstract internal class Dumper
	{
		private readonly Psa9DumpAgent m_dumpAgent;
		protected readonly ContentBuilder m_contentBuilder;

		protected Psa9DumpAgent DumpAgent { get { return m_dumpAgent; } }

		protected DumpEnv DumpEnv
		{
			get { return m_dumpAgent.DumpEnv; }
		}

		protected PSASQLDatabase Db
		{
			get { return m_dumpAgent.Db; }
		}

		protected Dumper(Psa9DumpAgent dumpAgent)
		{
			if (dumpAgent == null)
				throw new System.ArgumentNullException("dumpAgent");

			m_dumpAgent = dumpAgent;
			m_contentBuilder = dumpAgent.CreateContentBuilder();
		}
	}
}
