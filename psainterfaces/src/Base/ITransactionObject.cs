using System;

namespace psainterfaces.Base
{
	/// <summary>
	/// A business object a transaction holds, keyed by its Id; the clone taken when it enters the
	/// transaction is its old state.
	/// </summary>
	public interface ITransactionObject : ICloneable
	{
		Guid Id { get; }
	}
}
