/*
 * Contract for a reversible reconfiguration step: Commit applies it, and Rollback undoes it.
 */
namespace reconfigurator
{
	interface IReconfigureIPTransactionEntry
	{
		void Commit();
		void Rollback();
	}
}
