namespace psainterfaces.Base
{
	/// <summary>
	/// A piece of work registered with a transaction for one phase.
	/// </summary>
	public interface ITransactionItem
	{
		void BeforePhase(ITransaction transaction, TransactionPhase phase);
		void AfterPhase(ITransaction transaction, TransactionPhase phase);
	}
}
