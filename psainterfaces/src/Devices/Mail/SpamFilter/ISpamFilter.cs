using System.Collections;
using System.Collections.Specialized;
using psainterfaces.Base;

namespace psainterfaces.Devices.Mail.SpamFilter
{
	/// <summary>
	/// What a spam filter can do. SpamFilterServerWide is MailName under the name some callers
	/// use: a filter that holds per-mailbox settings beside the server-wide ones.
	/// </summary>
	public enum SpamFilterFeature
	{
		Site,
		MailName,
		SpamFilterServerWide = MailName,
	}

	/// <summary>
	/// A list of strings, each held once (addresses, patterns, language codes, networks).
	/// </summary>
	public interface IUniqueStringCollection : IEnumerable
	{
		void CreateNew(string value);
		void Remove(string value);
		void RemoveAll();
		bool Contains(string value);
	}

	/// <summary>
	/// The server's spam filter, a business object of the transaction.
	/// </summary>
	public interface ISpamFilter : ITransactionObject
	{
		IUniqueStringCollection WhiteList { get; }
		IUniqueStringCollection BlackList { get; }
		IUniqueStringCollection Languages { get; }
		IUniqueStringCollection Locales { get; }
		IUniqueStringCollection TrustedNetworks { get; }
		string ReportText { get; set; }
		string ModifyHeader { get; set; }
		float Sensitivity { get; set; }
		int MaxSpamSize { get; set; }
		int MaxSpamThreads { get; set; }
		bool Enable { get; set; }
		bool EnableUserConfigs { get; set; }
		bool Running { get; set; }
		NameValueCollection SupportedLocales { get; }
		NameValueCollection SupportedLanguages { get; }
		ISpamFilterMailnames MailMames { get; }
		bool HasFeature(SpamFilterFeature feature);
		void UpdateConfig();
	}

	/// <summary>
	/// The spam filter settings of one mailbox.
	/// </summary>
	public interface ISpamFilterMailname
	{
		string Name { get; }
		IUniqueStringCollection WhiteList { get; }
		IUniqueStringCollection BlackList { get; }
		IUniqueStringCollection UnWhiteList { get; }
		IUniqueStringCollection UnBlackList { get; }
		IUniqueStringCollection Languages { get; }
		IUniqueStringCollection Locales { get; }
		IUniqueStringCollection TrustedNetworks { get; }
		string ReportText { get; set; }
		string ModifyHeader { get; set; }
		float Sensitivity { get; set; }
		bool Enable { get; set; }
	}

	/// <summary>
	/// The mailboxes of a spam filter, by name.
	/// </summary>
	public interface ISpamFilterMailnames : IEnumerable
	{
		ISpamFilterMailname this[string name] { get; }
		ISpamFilterMailname this[int index] { get; }
		void RemoveAt(int index);
		int Count { get; }
		void Remove(ISpamFilterMailname mailName);
		ISpamFilterMailname CreateNew(string name);
	}
}
