using System.Collections;

namespace psainterfaces.Base
{
	/// <summary>
	/// A group of items run phase by phase on Commit, and the factory of the objects it holds.
	/// </summary>
	public interface ITransaction : ITransactionGroup, IClassFactory
	{
		ICollection objects { get; }
		ITransactionObject Old(ITransactionObject obj);
		Hashtable Parameters { get; }
		void Commit();
		void Rollback();
		bool GetNamedTaskState(string name);
		void SetNamedTaskState(string name, bool newState);
		bool StartNamedTask(string name);
	}
}
