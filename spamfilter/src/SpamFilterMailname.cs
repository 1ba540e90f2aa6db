/*
 * Holds the spam filter settings of one mailbox, keyed by the name passed to the constructor
 * rather than by an Id. Beside the server-level lists it keeps UnWhiteList and UnBlackList, filled
 * and copied like the rest. Derived classes supply Clone. Every field is exposed through a
 * property, and collections are handed out as the field instances themselves.
 */
using System;
using psainterfaces.Base;
using psainterfaces.Common;
using psainterfaces.Devices.Mail.SpamFilter;

namespace spamfilter
{
	/// <summary>
	/// The spam filter settings of one mailbox, held in the fields that a filter's loader fills;
	/// the copy constructor gives the copy lists of its own.
	/// </summary>
	public abstract class SpamFilterMailname : ISpamFilterMailname, ICloneable
	{
		protected ITransaction m_transaction;
		/// <summary>
		/// Read-only after construction; the copy keeps the same name, so it still refers to the
		/// same mailbox.
		/// </summary>
		protected string m_Name;
		protected float m_Sensitivity = 5.0f;
		protected UniqueStringCollection m_WhiteList = new UniqueStringCollection();
		protected UniqueStringCollection m_BlackList = new UniqueStringCollection();
		/// <summary>
		/// Held and copied like WhiteList and BlackList; no shown code relates these to those
		/// lists.
		/// </summary>
		protected UniqueStringCollection m_UnWhiteList = new UniqueStringCollection();
		protected UniqueStringCollection m_UnBlackList = new UniqueStringCollection();
		protected string m_ModifyHeader;
		protected UniqueStringCollection m_Languages = new UniqueStringCollection();
		protected UniqueStringCollection m_Locales = new UniqueStringCollection();
		protected UniqueStringCollection m_TrustedNetworks = new UniqueStringCollection();
		protected string m_ReportText;
		/// <summary>
		/// Starts true, unlike the server filter's Enable, which starts as the bool default, false.
		/// </summary>
		protected bool m_Enable = true;

		protected SpamFilterMailname(ITransaction transaction, string name)
		{
			m_transaction = transaction;
			m_Name = name;
		}

		protected SpamFilterMailname(SpamFilterMailname orig)
		{
			// The transaction reference is shared with the original; strings and scalars are
			// assigned directly.
			m_transaction = orig.m_transaction;
			m_Name = orig.m_Name;
			m_Sensitivity = orig.m_Sensitivity;
			m_WhiteList = new UniqueStringCollection(orig.m_WhiteList);
			m_BlackList = new UniqueStringCollection(orig.m_BlackList);
			m_UnWhiteList = new UniqueStringCollection(orig.m_UnWhiteList);
			m_UnBlackList = new UniqueStringCollection(orig.m_UnBlackList);
			m_ModifyHeader = orig.m_ModifyHeader;
			m_Languages = new UniqueStringCollection(orig.m_Languages);
			m_Locales = new UniqueStringCollection(orig.m_Locales);
			m_TrustedNetworks = new UniqueStringCollection(orig.m_TrustedNetworks);
			m_ReportText = orig.m_ReportText;
			m_Enable = orig.m_Enable;
		}

		public string Name { get { return m_Name; } }

		/// <summary>
		/// Changes made through these interfaces alter this object's own collections directly.
		/// </summary>
		public IUniqueStringCollection WhiteList { get { return m_WhiteList; } }
		public IUniqueStringCollection BlackList { get { return m_BlackList; } }
		public IUniqueStringCollection UnWhiteList { get { return m_UnWhiteList; } }
		public IUniqueStringCollection UnBlackList { get { return m_UnBlackList; } }
		public IUniqueStringCollection Languages { get { return m_Languages; } }
		public IUniqueStringCollection Locales { get { return m_Locales; } }
		public IUniqueStringCollection TrustedNetworks { get { return m_TrustedNetworks; } }

		public string ReportText { get { return m_ReportText; } set { m_ReportText = value; } }
		public string ModifyHeader { get { return m_ModifyHeader; } set { m_ModifyHeader = value; } }
		public float Sensitivity { get { return m_Sensitivity; } set { m_Sensitivity = value; } }
		public bool Enable { get { return m_Enable; } set { m_Enable = value; } }

		public abstract object Clone();
	}
}
