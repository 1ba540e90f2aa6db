/*
 * Holds server-wide spam filter settings as protected fields, each exposed through a public
 * property. Derived classes fill the fields and supply the abstract members: thread count,
 * supported locales and languages, per-mailbox settings, feature checks, applying the config and
 * cloning. Of the two constructors, the first starts a new filter with a fresh Id; the second
 * snapshots an existing one.
 */
using System;
using System.Collections.Specialized;
using psainterfaces.Base;
using psainterfaces.Common;
using psainterfaces.Devices.Mail.SpamFilter;

namespace spamfilter
{
	/// <summary>
	/// The server's spam filter settings, held in the fields that a filter's config loader fills.
	/// The copy made by the copy constructor (a transaction's old state) has lists of its own and
	/// the same Id.
	/// </summary>
	public abstract class SpamFilter : ISpamFilter
	{
		protected ITransaction m_transaction;
		protected Guid m_Id;
		/// <summary>
		/// Stays 5.0 until a loader or the Sensitivity setter changes it; the copy constructor
		/// overwrites it with the original's value.
		/// </summary>
		protected float m_Sensitivity = 5.0f;
		/// <summary>
		/// Get-only properties return these instances themselves, so callers edit the content in
		/// place and only a constructor assigns a new collection.
		/// </summary>
		protected UniqueStringCollection m_WhiteList = new UniqueStringCollection();
		protected UniqueStringCollection m_BlackList = new UniqueStringCollection();
		protected string m_ModifyHeader;
		protected UniqueStringCollection m_Languages = new UniqueStringCollection();
		protected UniqueStringCollection m_Locales = new UniqueStringCollection();
		protected UniqueStringCollection m_TrustedNetworks = new UniqueStringCollection();
		protected string m_ReportText;
		protected bool m_Running;
		protected bool m_Enable;
		protected bool m_EnableUserConfigs;
		/// <summary>
		/// Starts at 0, the int default; the shown code puts no range on it.
		/// </summary>
		protected int m_MaxSpamSize;

		protected SpamFilter(ITransaction transaction)
		{
			m_transaction = transaction;
			// A new Guid per construction, so two filters built this way never share an Id.
			m_Id = Guid.NewGuid();
		}

		protected SpamFilter(SpamFilter orig)
		{
			// The transaction reference is shared with the original, not duplicated.
			m_transaction = orig.m_transaction;
			m_Id = orig.m_Id;
			m_Sensitivity = orig.m_Sensitivity;
			m_WhiteList = new UniqueStringCollection(orig.m_WhiteList);
			m_BlackList = new UniqueStringCollection(orig.m_BlackList);
			m_ModifyHeader = orig.m_ModifyHeader;
			m_Languages = new UniqueStringCollection(orig.m_Languages);
			m_Locales = new UniqueStringCollection(orig.m_Locales);
			m_TrustedNetworks = new UniqueStringCollection(orig.m_TrustedNetworks);
			m_ReportText = orig.m_ReportText;
			m_Running = orig.m_Running;
			m_Enable = orig.m_Enable;
			m_EnableUserConfigs = orig.m_EnableUserConfigs;
			m_MaxSpamSize = orig.m_MaxSpamSize;
		}

		public Guid Id { get { return m_Id; } }

		public IUniqueStringCollection WhiteList { get { return m_WhiteList; } }
		public IUniqueStringCollection BlackList { get { return m_BlackList; } }
		public IUniqueStringCollection Languages { get { return m_Languages; } }
		public IUniqueStringCollection Locales { get { return m_Locales; } }
		public IUniqueStringCollection TrustedNetworks { get { return m_TrustedNetworks; } }

		public string ReportText { get { return m_ReportText; } set { m_ReportText = value; } }
		public string ModifyHeader { get { return m_ModifyHeader; } set { m_ModifyHeader = value; } }
		public float Sensitivity { get { return m_Sensitivity; } set { m_Sensitivity = value; } }
		public int MaxSpamSize { get { return m_MaxSpamSize; } set { m_MaxSpamSize = value; } }
		public bool Enable { get { return m_Enable; } set { m_Enable = value; } }
		public bool EnableUserConfigs { get { return m_EnableUserConfigs; } set { m_EnableUserConfigs = value; } }
		/// <summary>
		/// A plain settable flag; nothing here links it to Enable.
		/// </summary>
		public bool Running { get { return m_Running; } set { m_Running = value; } }

		public abstract int MaxSpamThreads { get; set; }
		public abstract NameValueCollection SupportedLocales { get; }
		public abstract NameValueCollection SupportedLanguages { get; }
		public abstract ISpamFilterMailnames MailMames { get; }
		public abstract bool HasFeature(SpamFilterFeature feature);
		public abstract void UpdateConfig();
		public abstract object Clone();
	}
}
