using psainterfaces.Base;

namespace psainterfaces.Business
{
	/// <summary>
	/// Raised for each object of a transaction being committed; items go into the commit
	/// transaction, which runs after all objects were reported.
	/// </summary>
	public delegate void ChangeObjectDelegate(IBusinessProvider sender, ITransaction currentTransaction, ITransaction commitTransaction, ITransactionObject newVal, ITransactionObject oldVal);

	/// <summary>
	/// Raised for each new transaction, so components can register their class factories in it.
	/// </summary>
	public delegate void CreateTransactionDelegate(IBusinessProvider sender, ITransaction trans);

	/// <summary>
	/// Hands out transactions and tells the attached components about them.
	/// </summary>
	public interface IBusinessProvider
	{
		ITransaction CreateTransaction();
		void AddChangeObjectHandler(int level, ChangeObjectDelegate handler);
		void AddCreateTransactionHandler(int level, CreateTransactionDelegate handler);
	}

	/// <summary>
	/// A component the business provider loads from its configuration.
	/// </summary>
	public interface IZalnotorComponent
	{
		void Attach(IBusinessProvider provider);
	}

	/// <summary>
	/// The levels of the handlers, by the class of objects they serve.
	/// </summary>
	public static class ClassId
	{
		public const int CLASS_DEVICE = 100;
	}
}
