using System.Collections;

namespace psainterfaces.Base
{
	/// <summary>
	/// An item registered in a transaction group: run in its phase, in the order of its level.
	/// </summary>
	public class TransactionGroupItem
	{
		public ITransactionItem item;
		public TransactionPhase phase;
		public int level;

		public TransactionGroupItem(ITransactionItem item, TransactionPhase phase, int level)
		{
			this.item = item;
			this.phase = phase;
			this.level = level;
		}
	}

	/// <summary>
	/// Items of every phase, kept in ascending order of their levels.
	/// </summary>
	public interface ITransactionGroup : ITransactionItem, IEnumerable
	{
		TransactionGroupItem this[int index] { get; }
		void RemoveAt(int index);
		int Count { get; }
		void Remove(TransactionGroupItem item);
		void Add(ITransactionItem item, TransactionPhase phase, int level);
	}
}
