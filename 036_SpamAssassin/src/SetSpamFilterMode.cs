/*
 * Transaction items that apply spam filter settings to the global PSAConfig and signal spamd. Each
 * constructor registers its item with the transaction at the given phase and level, which default
 * to Execute and 0. When a setter item runs, it records the previous value and queues a Rollback
 * item carrying that value, so the Rollback phase can restore it.
 */
using PSA;
using psacommon;
using psainterfaces.Base;

namespace SpamAssassin
{
	class SetSpamFilterMode : ITransactionItem
	{
		/// <summary>
		/// The mode that is stored in PSAConfig when the item runs.
		/// </summary>
		protected SpamFilterModes m_bSFMode;

		public SetSpamFilterMode(SpamFilterModes mode, ITransaction trans) : 
			this(mode, trans, 0)
		{
		}

		public SetSpamFilterMode(SpamFilterModes mode, ITransaction trans, int level) : 
			this(mode, trans, TransactionPhase.Execute, level)
		{
		}

		public SetSpamFilterMode(SpamFilterModes mode, ITransaction trans, TransactionPhase phase, int level)
		{
			m_bSFMode = mode;
			trans.Add(this, phase, level);
		}
		/// <summary>
		/// Reads the old value before overwriting it so the rollback item receives what was there.
		/// The phase check stops a rollback item from queuing another rollback, which would
		/// otherwise repeat without end.
		/// </summary>
		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{
			SpamFilterModes oldVal = PSAConfig.SpamFilterMode;
			PSAConfig.SpamFilterMode = m_bSFMode;
						
			if (phase != TransactionPhase.Rollback)
				new SetSpamFilterMode(oldVal, transaction, TransactionPhase.Rollback, 0);
		}

		public void AfterPhase(psainterfaces.Base.ITransaction transaction, psainterfaces.Base.TransactionPhase phase)
		{
		}
	}

	class SetMaxSpamSize : ITransactionItem{
		protected int m_MaxSpamSize;

		public SetMaxSpamSize(ITransaction trans, int size) : 
			this(trans, size, TransactionPhase.Execute, 0)
		{
		}

		public SetMaxSpamSize(ITransaction trans, int size, int level) : 
			this(trans, size, TransactionPhase.Execute, level)
		{
		}

		public SetMaxSpamSize(ITransaction trans, int size, TransactionPhase phase, int level)
		{
			m_MaxSpamSize = size;
			trans.Add(this, phase, level);
		}

		public void BeforePhase(psainterfaces.Base.ITransaction transaction, psainterfaces.Base.TransactionPhase phase)
		{
			// Uses the same read-then-set pattern as SetSpamFilterMode, and the queued rollback
			// item restores the previous size.
			int oldVal = PSAConfig.MaxSpamSize;
			PSAConfig.MaxSpamSize = m_MaxSpamSize;
						
			if (phase != psainterfaces.Base.TransactionPhase.Rollback)
				new SetMaxSpamSize(transaction, oldVal, psainterfaces.Base.TransactionPhase.Rollback, 0);
		}

		public void AfterPhase(psainterfaces.Base.ITransaction transaction, psainterfaces.Base.TransactionPhase phase)
		{
		}
	}

	class SetMaxSpamThreads : ITransactionItem{
		protected int m_MaxSpamThreads;

		public SetMaxSpamThreads(ITransaction trans, int threads) : 
			this(trans, threads, TransactionPhase.Execute, 0)
		{
		}

		public SetMaxSpamThreads(ITransaction trans, int threads, int level) : 
			this(trans, threads, TransactionPhase.Execute, level)
		{
		}

		public SetMaxSpamThreads(ITransaction trans, int threads, TransactionPhase phase, int level)
		{
			m_MaxSpamThreads = threads;
			trans.Add(this, phase, level);
		}

		public void BeforePhase(psainterfaces.Base.ITransaction transaction, psainterfaces.Base.TransactionPhase phase)
		{
			// No range check is made here, unlike in the filter's MaxSpamThreads setter.
			int oldVal = PSAConfig.MaxSpamThreads;
			PSAConfig.MaxSpamThreads = m_MaxSpamThreads;
						
			if (phase != psainterfaces.Base.TransactionPhase.Rollback)
				new SetMaxSpamThreads(transaction, oldVal, psainterfaces.Base.TransactionPhase.Rollback, 0);
		}

		public void AfterPhase(psainterfaces.Base.ITransaction transaction, psainterfaces.Base.TransactionPhase phase)
		{
		}
	}

	class RestartSpamFilter : ITransactionItem
	{
		public RestartSpamFilter(ITransaction trans) : this(trans, 0)
		{
		}

		public RestartSpamFilter(ITransaction trans, int level) :
			this(trans, TransactionPhase.Execute, level)
		{
		}

		public RestartSpamFilter(ITransaction trans
			                   , TransactionPhase phase, int level)
		{
			trans.Add(this, phase, level);
		}

		/// <summary>
		/// Signals spamd in the phase it was registered for, which is Execute unless a caller
		/// chooses otherwise.
		/// </summary>
		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{
			Spamd.Restart();
		}

		public void AfterPhase(ITransaction transaction, TransactionPhase phase)
		{
		}
	}

	class StartSpamFilter : ITransactionItem
	{
		private bool m_bStart;

		public StartSpamFilter(ITransaction trans, bool bStart) : this(trans, bStart, TransactionPhase.Execute, 0)
		{
		}

		public StartSpamFilter(ITransaction trans, bool bStart, int level) : this(trans, bStart, TransactionPhase.Execute, level)
		{
		}

		public StartSpamFilter(ITransaction trans, bool bStart, TransactionPhase phase, int level)
		{
			m_bStart = bStart;
			trans.Add(this, phase, level);
		}

		/// <summary>
		/// Signals spamd in the same way as RestartSpamFilter.
		/// </summary>
		public void BeforePhase(ITransaction transaction, TransactionPhase phase)
		{

			Spamd.Restart();
		}

		public void AfterPhase(ITransaction transaction, TransactionPhase phase)
		{
		}
	}
}
