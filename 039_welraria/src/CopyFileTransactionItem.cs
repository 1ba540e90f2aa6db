/*
 * Copies a file during its registered phase and arranges for the copy to be deleted if the
 * transaction then fails.
 */
using psainterfaces.Base;
using psaobsolete;

namespace welraria
{
	/// <summary>
	/// Summary description for CopyFileTransactionItem.
	/// </summary>
	public class CopyFileTransactionItem : ITransactionItem
	{
		protected ITransaction m_owner;
		protected string m_srcFileName;
		protected string m_destFileName;
		protected bool m_bOverwrite;
		public CopyFileTransactionItem(ITransaction owner, string srcFileName, string destFileName, bool bOverwrite, TransactionPhase phase, int level)
		{
			m_owner = owner;
			m_srcFileName = srcFileName;
			m_destFileName = destFileName;
			m_bOverwrite = bOverwrite;
			owner.Add(this, phase, level);
		}

		#region ITransactionItem Members

		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{
			// The copy runs first; an exception here leaves no delete item behind, so a
			// destination this item never wrote is not removed on NOT_OK.
			LongPath.File.Copy(m_srcFileName, m_destFileName, m_bOverwrite);
			// Level 0 with NOT_OK schedules removal of the copy on failure. Any older destination
			// content replaced when m_bOverwrite is true is not restored by this item.
			new DeleteFileTransactionItem(m_owner, m_destFileName, TransactionPhase.NOT_OK, 0);
		}

		public void AfterPhase(ITransaction transaction, TransactionPhase phase)
		{
		}

		#endregion
	}

}
