namespace psainterfaces.Base
{
	/// <summary>
	/// A group of items run phase by phase on Commit, and the factory of the objects it holds.
	/// </summary>
	public interface ITransaction : ITransactionGroup, IClassFactory
	{
		void Commit();
		void Rollback();
	}
}
