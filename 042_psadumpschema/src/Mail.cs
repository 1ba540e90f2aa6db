using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Mail system of a domain <<

	/// <summary>
	/// A domain's mail service: its mail users, settings and content (mail and spam filter data).
	/// </summary>
	public class Mailsystem
	{
		[PSAXmlElement]
		public MailsystemProperties properties;

		[PSAXmlElement]
		public List<MailUser> mailusers;

		[PSAXmlElement]
		public MailsystemPreferences preferences;

		[PSAXmlElement]
		public Content content;
	}

	public class MailsystemProperties
	{
		[PSAXmlElement]
		public List<Ip> ip;

		[PSAXmlElement]
		public Status status;
	}

	/// <summary>
	/// catchAll is an address, "bounce:message", "reject" or "discard"; certificates are hashes
	/// of their private keys.
	/// </summary>
	public class MailsystemPreferences
	{
		[PSAXmlElement( "catch-all" )]
		public string catchAll;

		[PSAXmlElement( "domain-keys" )]
		public DomainKeys domainKeys;

		[PSAXmlElement( "web-mail" )]
		public Webmail webMail;

		[PSAXmlElement]
		public string certificate;

		[PSAXmlContainerElement( "outgoing-messages", "parameter" )]
		public List<NameValueElement> outgoingMessages;
	}

	/// <summary>
	/// DKIM signing: the private key is the content, the public key an attribute.
	/// </summary>
	public class DomainKeys
	{
		[PSAXml]
		public CBoolean state;

		[PSAXml( "public-key" )]
		public string publicKey;

		[PSAXmlElement]
		public Content content;
	}

	/// <summary>
	/// The webmail program of a domain ("none" for none), and its certificate's hash.
	/// </summary>
	public class Webmail
	{
		public Webmail( string type )
		{ this.type = type; }

		[PSAXml]
		public string type;

		[PSAXml]
		public string certificate;
	}

	#endregion

	#region >> Mail users <<

	public class MailUser
	{
		public MailUser( string id, string name, string userGuid )
		{
			this.id = id;
			this.name = name;
			this.userGuid = userGuid;
		}

		/// <summary>
		/// Has no mapping attribute, so it is never written into the XML.
		/// </summary>
		public string id;

		[PSAXml]
		public string name;

		[PSAXml( "mailbox-quota" )]
		public string mailboxQuota;

		[PSAXml( "forwarding-enabled" )]
		public CBoolean forwardingEnabled;

		/// <summary>
		/// Guid of the panel user whose login this mail address is.
		/// </summary>
		[PSAXml( "user-guid" )]
		public string userGuid;

		[PSAXml( "cp-access-default" )]
		public CBoolean cpAccessDefault;

		[PSAXmlElement]
		public MailUserProperties properties;

		[PSAXmlElement]
		public MailUserPreferences preferences;
	}

	public class MailUserProperties
	{
		[PSAXmlElement]
		public Password password;
	}

	public class MailUserPreferences
	{
		[PSAXmlElement]
		public MailBox mailbox;

		[PSAXmlElement]
		public List<string> @alias;

		[PSAXmlElement]
		public List<string> forwarding;

		[PSAXmlElement]
		public MailAutoresponders autoresponders;

		[PSAXmlElement]
		public Spamassassin spamassassin;

		[PSAXmlElement]
		public Virusfilter virusfilter;

		[PSAXmlElement]
		public Descriptions descriptions;

		[PSAXmlContainerElement( "outgoing-messages", "parameter" )]
		public List<NameValueElement> outgoingMessages;
	}

	/// <summary>
	/// A mailbox; its messages are the content.
	/// </summary>
	public class MailBox
	{
		[PSAXml]
		public CBoolean enabled;

		[PSAXmlElement]
		public Content content;
	}

	#endregion

	#region >> Autoresponders <<

	/// <summary>
	/// A mail user's autoresponders; the attached files are the content.
	/// </summary>
	public class MailAutoresponders
	{
		[PSAXmlElement]
		public List<MailAutoresponder> autoresponder;

		[PSAXmlElement]
		public List<MailAutoresponderAttach> attach;

		[PSAXmlElement]
		public Content content;
	}

	/// <summary>
	/// Subject and text are base64; redirect is a comma separated list of addresses.
	/// </summary>
	public class MailAutoresponder
	{
		[PSAXml]
		public OnOffStatusTypeEntity status;

		[PSAXml( "content-type" )]
		public string contentType;

		[PSAXml]
		public string subject;

		[PSAXml]
		public string redirect;

		[PSAXmlElement]
		public MailAutoresponderText text;

		[PSAXmlElement]
		public List<MailAutoresponderAttach> attach;

		[PSAXmlElement( "autoresponder-limit" )]
		public List<MailAutoresponderLimit> autoresponderLimit;
	}

	public class MailAutoresponderText : TextTypeEntity
	{
		public MailAutoresponderText( string Value )
			: base( Value ) { }
	}

	public class MailAutoresponderAttach
	{
		[PSAXml]
		public string file;
	}

	public class MailAutoresponderLimit : TextTypeEntity
	{
		public MailAutoresponderLimit( string Value )
			: base( Value ) { }

		[PSAXml]
		public MailAutoresponderLimitNameEntity name;
	}

	#endregion

	#region >> Spam and virus filters <<

	/// <summary>
	/// Spam filter settings of the server or a mail user; the user's filter data is the content.
	/// </summary>
	public class Spamassassin
	{
		[PSAXml]
		public OnOffStatusTypeEntity status;

		[PSAXml( "server-conf" )]
		public CBoolean serverConf;

		[PSAXml]
		public string hits;

		[PSAXml]
		public SpamassassinActionTypeEntity action;

		[PSAXml( "subj-text" )]
		public string subjText;

		[PSAXml( "alert-text" )]
		public string alertText;

		[PSAXml( "max-mail" )]
		public string maxMail;

		[PSAXml( "max-spam-threads" )]
		public string maxSpamThreads;

		[PSAXmlElement( "blacklist-member" )]
		public List<string> blacklistMember;

		[PSAXmlElement( "whitelist-member" )]
		public List<string> whitelistMember;

		[PSAXmlElement( "trusted-language" )]
		public List<string> trustedLanguage;

		[PSAXmlElement( "trusted-locale" )]
		public List<string> trustedLocale;

		[PSAXmlElement( "trusted-network" )]
		public List<string> trustedNetwork;

		[PSAXmlElement]
		public Content content;
	}

	public class Virusfilter
	{
		[PSAXml]
		public VirusfilterStateEntity state;

		[PSAXml( "allow-personal" )]
		public VirusfilterPersonalTypeEntity allowPersonal;
	}

	#endregion

	#region >> Mailing lists <<

	/// <summary>
	/// A domain's mailing lists; the service's status ends up in properties.
	/// </summary>
	public class MailLists
	{
		[PSAXmlElement]
		public DomainServiceProperties properties;

		[PSAXmlElement]
		public Status status;

		[PSAXmlElement]
		public List<MailList> maillist;
	}

	public class MailList
	{
		[PSAXml]
		public string name;

		[PSAXmlElement]
		public List<string> owner;

		[PSAXmlElement]
		public Status status;

		[PSAXmlElement]
		public List<Recipient> recipient;
	}

	public class Recipient : TextTypeEntity
	{
		public Recipient( string Value )
			: base( Value ) { }
	}

	#endregion
}
