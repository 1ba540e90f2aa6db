/*
 * Holds a list of phase items and runs them. BeforePhase and AfterPhase walk the list in stored
 * order and call every item whose phase equals the requested one. The three-argument forms let a
 * caller choose whether an item's exception stops the pass or is ignored so that the remaining
 * items still run.
 */
using System.Collections;
using psainterfaces.Base;

namespace welraria
{
	/// <summary>
	/// TransactionGroup
	/// </summary>
	public partial class TransactionGroup : ITransactionGroup
	{
		protected ArrayList m_data = new ArrayList();

		public TransactionGroup()
		{
		}


		#region ITransactionGroup Members

		public TransactionGroupItem this[int index]
		{
			get
			{
				return (TransactionGroupItem)m_data[index];
			}
		}

		public void RemoveAt(int index)
		{
			m_data.RemoveAt(index);
		}

		public int Count
		{
			get
			{
				return m_data.Count;
			}
		}

		public void Remove(TransactionGroupItem item)
		{
			m_data.Remove(item);
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_data.GetEnumerator();
		}

		#endregion

		#region ITransactionItem Members

		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{
			// Count is re-read on every pass, so the loop tolerates items being added while
			// earlier items run.
			for (int i = 0; i < m_data.Count; i++)
			{
				TransactionGroupItem item = (TransactionGroupItem)m_data[i];
				if (item.phase == phase)
				{
					item.item.BeforePhase(transaction, phase);
				}
			}
		}

		public void AfterPhase(ITransaction transaction, TransactionPhase phase)
		{
			for (int i = 0; i < m_data.Count; i++)
			{
				TransactionGroupItem item = (TransactionGroupItem)m_data[i];
				if (item.phase == phase)
				{
					item.item.AfterPhase(transaction, phase);
				}
			}
		}

		/// <summary>
		/// With enableException false, a failing item is skipped and the rest still run; Commit
		/// uses this for NOT_OK and COMPLETED.
		/// </summary>
		public void BeforePhase(ITransaction transaction, TransactionPhase phase, bool enableException)
		{
			for (int i = 0; i < m_data.Count; i++)
			{
				TransactionGroupItem item = (TransactionGroupItem)m_data[i];
				if (item.phase == phase)
				{
					try
					{
						item.item.BeforePhase(transaction, phase);
					}
					catch
					{
						if (enableException) throw;
					}
				}
			}
		}

		/// <summary>
		/// Same error rule as the BeforePhase form, applied to the after-phase calls.
		/// </summary>
		public void AfterPhase(ITransaction transaction, TransactionPhase phase, bool enableException)
		{
			for (int i = 0; i < m_data.Count; i++)
			{
				TransactionGroupItem item = (TransactionGroupItem)m_data[i];
				if (item.phase == phase)
				{
					try
					{
						item.item.AfterPhase(transaction, phase);
					}
					catch
					{
						if (enableException) throw;
					}
				}
			}
		}

		#endregion
	}
}
