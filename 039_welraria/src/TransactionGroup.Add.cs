using psainterfaces.Base;

namespace welraria
{
	public partial class TransactionGroup
	{
		/// <summary>
		/// Registers the item for the phase. The list stays in ascending order of levels; an item
		/// goes after those already there with its level, so items of one level run in the order
		/// they were added.
		/// </summary>
		public void Add(ITransactionItem item, TransactionPhase phase, int level)
		{
			int i = m_data.Count;
			while (i > 0 && ((TransactionGroupItem)m_data[i - 1]).level > level)
				i--;
			m_data.Insert(i, new TransactionGroupItem(item, phase, level));
		}
	}
}
