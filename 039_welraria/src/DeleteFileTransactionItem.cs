/*
 * Deletes one file when its registered phase starts.
 */
using psainterfaces.Base;
using psaobsolete;

namespace welraria
{
	/// <summary>
	/// Summary description for DeleteFileTransactionItem.
	/// </summary>
	public class DeleteFileTransactionItem : ITransactionItem
	{
		protected ITransaction m_owner;
		protected string m_fileName;
		public DeleteFileTransactionItem(ITransaction owner, string fileName, TransactionPhase phase, int level)
		{
			m_owner = owner;
			m_fileName = fileName;
			owner.Add(this, phase, level);
		}

		#region ITransactionItem Members

		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{
			// Nothing is caught here. During OK or COMMIT an exception makes Transaction.Commit
			// run NOT_OK and rethrow; during NOT_OK or COMPLETED it is swallowed.
			LongPath.File.Delete(m_fileName);
		}

		public void AfterPhase(ITransaction transaction, TransactionPhase phase)
		{
		}

		#endregion
	}

}
