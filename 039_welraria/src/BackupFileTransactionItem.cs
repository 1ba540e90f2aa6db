/*
 * Keeps a backup copy of one file so that a failed transaction can put the file back. The
 * constructor registers the item twice with its owner: once for the working phase (OK at level
 * -10000 unless given otherwise) and once for NOT_OK at level 1000. In the working phase it copies
 * the file to a fresh ".bak" name and hands that name to a TempFileTransactionItem, which deletes
 * the copy after COMMIT or NOT_OK. On NOT_OK it moves the backup back over the file.
 */
using System;
using System.IO;
using psacommon;
using psainterfaces.Base;
using psaobsolete;

namespace welraria
{
	/// <summary>
	/// Summary description for BackupFileTransactionItem.
	/// </summary>
	public class BackupFileTransactionItem : ITransactionItem
	{
		protected ITransaction m_owner;
		protected string m_fileName;
		protected string m_bakFileName;
		public BackupFileTransactionItem(ITransaction owner, string fileName, TransactionPhase phase, int level)
		{
			m_owner = owner;
			m_fileName = fileName;
			owner.Add(this, phase, level);
			owner.Add(this, TransactionPhase.NOT_OK, 1000);
		}

		public BackupFileTransactionItem(ITransaction owner, string fileName, TransactionPhase phase):this(owner, fileName, phase, -10000){}
		public BackupFileTransactionItem(ITransaction owner, string fileName, int level):this(owner, fileName, TransactionPhase.OK, level){}
		public BackupFileTransactionItem(ITransaction owner, string fileName):this(owner, fileName, TransactionPhase.OK, -10000){}

		#region ITransactionItem Members

		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{
			if (phase == TransactionPhase.NOT_OK)
			{
				// Null means no backup was taken, for example because the transaction failed
				// before the working phase reached this item, so there is nothing to restore.
				if (m_bakFileName != null)
				{
					try
					{
						if (LongPath.File.Exists(m_fileName)) 
						{
							LongPath.File.Delete( m_fileName );
						}
						LongPath.File.Move(m_bakFileName, m_fileName);
						// The name is cleared only after a successful move; on failure it stays
						// set, so the log line can still report which backup was left.
						m_bakFileName = null;
					}
					catch ( Exception e )
					{
						Log.Write( LogType.ERROR, String.Format( "Unable restore file '{0}' from file '{1}':\n{2}", m_fileName, m_bakFileName, e ) );
					}

				}
			}
			else
			{
				// A second working-phase call would overwrite the only reference to the first
				// backup, so it is refused with an exception.
				if (m_bakFileName != null)
				{
					throw new Exception("Internal error {F33E205E-AE1C-4126-820C-F73B66220ACD}: Double call " + GetType().ToString() + ".BeforePhase()");
				}
				m_bakFileName = FileUtils.CreateUniqueName(m_fileName, ".bak");
				// The cleanup item is registered before the copy, so a backup that was partly
				// written is still removed.
				new TempFileTransactionItem(m_owner, m_bakFileName);
				LongPath.File.Copy(m_fileName, m_bakFileName, true);
			}
		}

		public void AfterPhase(ITransaction transaction, TransactionPhase phase)
		{
		}

		#endregion
	}
}
