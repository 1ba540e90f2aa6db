/*
 * Deletes a temporary file after the transaction either commits or fails. Level 10000 is used for
 * both the COMMIT and NOT_OK registrations.
 */
using System;
using psainterfaces.Base;
using psaobsolete;

namespace welraria
{
	/// <summary>
	/// Summary description for TempFileTransactionItem.
	/// </summary>
	public class TempFileTransactionItem : ITransactionItem
	{
		protected ITransaction m_owner;
		protected string m_fileName;
		public TempFileTransactionItem(ITransaction    owner,
			string    fileName)
		{
			m_owner = owner;
			m_fileName = fileName;
			owner.Add(this, TransactionPhase.COMMIT, 10000);
			owner.Add(this, TransactionPhase.NOT_OK, 10000);
		}

		#region ITransactionItem Members

		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{
		}

		/// <summary>
		/// The delete happens after the phase, so other items in the same phase can still use the
		/// file.
		/// </summary>
		public void AfterPhase(ITransaction transaction, TransactionPhase phase)
		{
			// A failure is logged and not rethrown, so a file that cannot be removed never aborts
			// a commit and never interrupts a rollback.
			try
			{
				LongPath.File.Delete(m_fileName);
			}
			catch (Exception e)
			{
				psacommon.Log.Write(psacommon.LogType.ERROR, "Unable delete the temporary file " + m_fileName + ":" + Environment.NewLine + e.ToString());
			}
		}

		#endregion
	}
}
