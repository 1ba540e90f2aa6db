/*
 * Describes the server-wide part of the dump. A Server object holds the properties, certificates,
 * database servers, account templates, license keys, mail, DNS and FTP settings, preferences,
 * notifications and customization, each mapped to a child element or attribute by the PSAXml
 * attributes. Server also acts as an extension owner with no id and as a content owner, exposing
 * its extensions list and content through interface properties. The remaining classes are small
 * holders for those elements, and a few constructors wrap plain bools into CBoolean so callers can
 * build them in one step.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Server <<

	/// <summary>
	/// Server-wide settings; the skeleton, theme and other server files are the content.
	/// </summary>
	public class Server : IExtensionOwner, IContentOwner
	{
		#region IExtensionOwner Members

		/// <summary>
		/// The server has no id: extensions are asked for it without one.
		/// </summary>
		public string Id
		{
			// Returns null on every call, so code that reads Id from an IExtensionOwner must
			// handle null when the owner is the server.
			get { return null; }
		}

		/// <summary>
		/// Reads and replaces the same list that the extensions field writes as an 'extensions'
		/// container; WriteEmpty is left false, so an empty list writes no container.
		/// </summary>
		public List<Extension> Extensions
		{
			get { return extensions; }
			set { extensions = value; }
		}

		#endregion

		#region IContentOwner Members

		/// <summary>
		/// A read-only view of the content field, which is what gets written as the 'content'
		/// element.
		/// </summary>
		public Content Content
		{
			get { return content; }
		}

		#endregion

		[PSAXmlElement]
		public ServerProperties properties;

		[PSAXmlElement]
		public ServerCertificates certificates;

		[PSAXmlElement( "db-servers" )]
		public DbServers dbServers;

		/// <summary>
		/// Each entry of the list is written as its own 'odbc-dsn' element, with no wrapping
		/// container.
		/// </summary>
		[PSAXmlElement( "odbc-dsn" )]
		public List<OdbcDsn> odbcDsn;

		[PSAXmlElement( "account-templates" )]
		public AccountTemplates accountTemplates;

		/// <summary>
		/// The field is named keys, but each item is written as a 'key' element.
		/// </summary>
		[PSAXmlElement( "key" )]
		public List<Key> keys;

		[PSAXmlElement( "mail-settings" )]
		public MailSettings mailSettings;

		[PSAXmlElement( "dns-settings" )]
		public DnsSettings dnsSettings;

		[PSAXmlElement( "ftp-settings" )]
		public FtpSettings ftpSettings;

		/// <summary>
		/// The 'iis-app-pool-settings' element is taken ready made rather than built from
		/// IisAppPoolGlobalSettings, which has no fields.
		/// </summary>
		[PSAEmbeddedElement( "iis-app-pool-settings" )]
		public IEmbeddedElement<IisAppPoolGlobalSettings> iisAppPoolSettings;

		/// <summary>
		/// The same Virusfilter and Spamassassin classes that mail users have are used here for the
		/// server's own settings.
		/// </summary>
		[PSAXmlElement]
		public Virusfilter virusfilter;

		[PSAXmlElement]
		public Spamassassin spamassassin;

		[PSAXmlElement( "interface-preferences" )]
		public InterfacePreferences interfacePreferences;

		[PSAXmlElement( "server-preferences" )]
		public ServerPreferences serverPreferences;

		[PSAXmlElement( "backup-settings" )]
		public BackupSettings backupSettings;

		[PSAXmlElement]
		public Notifications notifications;

		[PSAXmlElement( "application-vault" )]
		public ApplicationVault applicationVault;

		[PSAXmlElement( "file-sharing-server-settings" )]
		public FileSharingServerSettings fileSharingServerSettings;

		/// <summary>
		/// The two-argument form leaves WriteEmpty false, so an empty list writes no
		/// 'file-sharing-unlisted-files' container.
		/// </summary>
		[PSAXmlContainerElement( "file-sharing-unlisted-files", "file-sharing-unlisted-file" )]
		public List<FileSharingUnlistedFile> fileSharingUnlistedFiles;

		[PSAXmlElement( "restricted-domains" )]
		public RestrictedDomains restrictedDomains;

		[PSAXmlElement( "site-isolation" )]
		public SiteIsolation siteIsolation;

		[PSAXmlElement]
		public Customization customization;

		[PSAXmlElement]
		public ServerMisc misc;

		[PSAXmlContainerElement( "extensions", "extension" )]
		public List<Extension> extensions;

		[PSAXmlElement]
		public Content content;
	}

	public class ServerProperties
	{
		[PSAXmlElement]
		public string hostname;

		/// <summary>
		/// One 'system-ip' element per server address, each nesting its own 'ip' element.
		/// </summary>
		[PSAXmlElement( "system-ip" )]
		public List<SystemIp> systemIp;

		[PSAXmlElement( "ppb-connection" )]
		public PpbConnection ppbConnection;
	}

	/// <summary>
	/// An IP address of the server; certificate is the hash of its certificate's private key.
	/// </summary>
	public class SystemIp
	{
		/// <summary>
		/// Reuses the account-level Ip class, so the type and address sit in a nested 'ip' element
		/// rather than beside the netmask.
		/// </summary>
		[PSAXmlElement]
		public Ip ip;

		[PSAXmlElement( "ip-netmask" )]
		public string ipNetmask;

		[PSAXmlElement( "ip-interface" )]
		public string ipInterface;

		[PSAXmlElement]
		public string certificate;

		[PSAXmlElement]
		public CBoolean ftps;
	}

	/// <summary>
	/// Connection to an external provisioning system.
	/// </summary>
	public class PpbConnection : TextTypeEntity
	{
		/// <summary>
		/// The connection value becomes the element's text through TextTypeEntity.
		/// </summary>
		public PpbConnection( string Value )
			: base( Value ) { }
	}

	public class ServerCertificates
	{
		[PSAXmlElement]
		public List<Certificate> certificate;

		[PSAXmlElement( "panel-certificate" )]
		public PanelCertificate panelCertificate;
	}

	/// <summary>
	/// The panel's own certificate and root chain, base64.
	/// </summary>
	public class PanelCertificate
	{
		[PSAXmlElement]
		public string certificate;

		[PSAXmlElement]
		public string rootchain;
	}

	/// <summary>
	/// A license key; the key file is the content.
	/// </summary>
	public class Key
	{
		[PSAXml]
		public CBoolean additional;

		[PSAXml( "instance-id" )]
		public string instanceId;

		[PSAXmlElement]
		public Content content;
	}

	/// <summary>
	/// Global settings of IIS application pools; their XML comes ready made.
	/// </summary>
	public class IisAppPoolGlobalSettings
	{
	}

	public class FtpSettings
	{
		[PSAXml( "passive-mode-port-range" )]
		public string passiveModePortRange;
	}

	public class BackupSettings
	{
		/// <summary>
		/// Held as a string rather than a number type, so no range check applies in this class.
		/// </summary>
		[PSAXml( "max-processes" )]
		public string maxProcesses;

		/// <summary>
		/// Both flags are CBoolean values written as attributes of 'backup-settings'.
		/// </summary>
		[PSAXml( "low-priority" )]
		public CBoolean lowPriority;

		[PSAXml( "do-not-compress" )]
		public CBoolean doNotCompress;
	}

	/// <summary>
	/// Parameters of the misc table not dumped elsewhere.
	/// </summary>
	public class ServerMisc
	{
		/// <summary>
		/// One 'param' element per name-value pair, with no container around them.
		/// </summary>
		[PSAXmlElement]
		public List<NameValueElement> param;
	}

	/// <summary>
	/// A configuration file of the panel, base64.
	/// </summary>
	public class Customization
	{
		[PSAXmlElement]
		public string config;
	}

	public class SiteIsolation
	{
		/// <summary>
		/// Has the same shape as Customization: a single 'config' element.
		/// </summary>
		[PSAXmlElement]
		public string config;
	}

	public class RestrictedDomains
	{
		/// <summary>
		/// Each entry writes a 'restricted-domain' element whose name attribute holds the domain.
		/// </summary>
		[PSAXmlElement( "restricted-domain" )]
		public List<RestrictedDomain> restrictedDomain;
	}

	/// <summary>
	/// A domain name that customers may not create.
	/// </summary>
	public class RestrictedDomain
	{
		/// <summary>
		/// Only the name is needed, so the constructor sets it directly.
		/// </summary>
		public RestrictedDomain( string name )
		{ this.name = name; }

		[PSAXml]
		public string name;
	}

	#endregion

	#region >> Server preferences <<

	public class ServerPreferences
	{
		/// <summary>
		/// Typed as PanelModeTypeEntity rather than a string, so its XML text comes from that type.
		/// </summary>
		[PSAXml( "panel-mode" )]
		public PanelModeTypeEntity panelMode;

		[PSAXml( "forbid-create-dns-subzone" )]
		public CBoolean forbidCreateDnsSubzone;

		[PSAXml( "force-db-user-prefix" )]
		public CBoolean forceDbUserPrefix;

		[PSAXml( "db-user-length" )]
		public string dbUserLength;

		[PSAXml( "restart-apache" )]
		public string restartApache;

		[PSAXml( "stat-keep" )]
		public string statKeep;

		[PSAXml( "multiple-session" )]
		public CBoolean multipleSession;

		[PSAXml( "lock-screen" )]
		public CBoolean lockScreen;

		[PSAXml( "aps-catalog-url" )]
		public string apsCatalogUrl;

		[PSAXml( "disable-mail-ui" )]
		public CBoolean disableMailUi;

		[PSAXml( "disable-sni" )]
		public CBoolean disableSni;

		[PSAXml( "ftp-over-ssl" )]
		public string ftpOverSsl;

		[PSAXml( "technical-domain" )]
		public string technicalDomain;

		/// <summary>
		/// These settings are child elements, while the fields above are attributes of
		/// 'server-preferences'.
		/// </summary>
		[PSAXmlElement( "hide-top-advertisement" )]
		public HideTopAdvertisement hideTopAdvertisement;

		[PSAXmlElement( "traffic-direction" )]
		public TrafficDirection trafficDirection;

		[PSAXmlElement( "disk-space-count-type" )]
		public DiskSpaceCountType diskSpaceCountType;

		[PSAXmlElement( "disk-usage" )]
		public DiskUsage diskUsage;

		[PSAXmlElement( "update-settings" )]
		public UpdateSettings updateSettings;

		[PSAXmlElement( "admin-access-restrictions" )]
		public AdminAccessRestrictions adminAccessRestrictions;
	}

	public class HideTopAdvertisement
	{
		[PSAXml]
		public CBoolean hide;
	}

	public class TrafficDirection
	{
		[PSAXml]
		public TrafficDirectionEntity traffic;
	}

	public class DiskSpaceCountType
	{
		[PSAXml( "count-type" )]
		public DiskSpaceCountTypeEntity countType;
	}

	/// <summary>
	/// What disk usage counts: each present item is an empty element.
	/// </summary>
	public class DiskUsage
	{
		/// <summary>
		/// Set a field to write the matching empty element; a field left null writes no element for
		/// that item.
		/// </summary>
		[PSAXmlElement( "include-logs" )]
		public EmptyTypeEntity includeLogs;

		[PSAXmlElement( "include-databases" )]
		public EmptyTypeEntity includeDatabases;

		[PSAXmlElement( "include-mysql-databases" )]
		public EmptyTypeEntity includeMysqlDatabases;

		[PSAXmlElement( "include-mssql-databases" )]
		public EmptyTypeEntity includeMssqlDatabases;

		[PSAXmlElement( "include-mailboxes" )]
		public EmptyTypeEntity includeMailboxes;

		[PSAXmlElement( "include-maillists" )]
		public EmptyTypeEntity includeMaillists;

		[PSAXmlElement( "include-domaindumps" )]
		public EmptyTypeEntity includeDomaindumps;

		[PSAXmlElement( "include-admindumps" )]
		public EmptyTypeEntity includeAdmindumps;
	}

	/// <summary>
	/// Whether the panel updates itself, moves on to the next stable release, and from which
	/// branch.
	/// </summary>
	public class UpdateSettings
	{
		/// <summary>
		/// Wraps the two bools into CBoolean values so callers pass plain flags; branch is stored
		/// as given.
		/// </summary>
		public UpdateSettings( bool auto, bool updateToNextRelease, string branch )
		{
			this.auto = new CBoolean( auto );
			this.updateToNextRelease = new CBoolean( updateToNextRelease );
			this.branch = branch;
		}

		[PSAXml]
		public CBoolean auto;

		[PSAXml( "update-to-next-release" )]
		public CBoolean updateToNextRelease;

		[PSAXml]
		public string branch;
	}

	public class AdminAccessRestrictions
	{
		/// <summary>
		/// Items are written as repeated 'item' elements directly under
		/// 'admin-access-restrictions'.
		/// </summary>
		[PSAXmlElement( "item" )]
		public List<AdminAccessRestrictionsItem> items;
	}

	/// <summary>
	/// A network from which the administrator may, or may not, log in.
	/// </summary>
	public class AdminAccessRestrictionsItem
	{
		/// <summary>
		/// The field is accessType, but the attribute is named 'type'.
		/// </summary>
		[PSAXml( "type" )]
		public AccessTypeEntity accessType;

		/// <summary>
		/// The address and subnet mask together define the network the entry applies to.
		/// </summary>
		[PSAXml( "ip-address" )]
		public CIpAddress ipAddress;

		[PSAXml( "ip-subnet-mask" )]
		public string ipSubnetMask;
	}

	#endregion

	#region >> Interface preferences <<

	public class InterfacePreferences
	{
		[PSAXml( "ui-mode" )]
		public UiModeEntity uiMode;

		/// <summary>
		/// One 'skin' element per skin, each carrying its own content.
		/// </summary>
		[PSAXmlElement]
		public List<Skin> skin;

		/// <summary>
		/// Uses the same custom-button list type as the reseller preferences.
		/// </summary>
		[PSAXmlElement( "custom-button" )]
		public List<Custombutton> customButton;

		[PSAXmlElement( "controls-visibility" )]
		public ControlsVisibility controlsVisibility;
	}

	/// <summary>
	/// A skin of the panel; its files are the content.
	/// </summary>
	public class Skin
	{
		[PSAXml]
		public string id;

		[PSAXml]
		public string name;

		[PSAXml]
		public string place;

		[PSAXmlElement]
		public Content content;
	}

	/// <summary>
	/// Which controls the panel hides, and the URLs of outside services it links to.
	/// </summary>
	public class ControlsVisibility
	{
		[PSAXml( "hide-domain-registration-buttons" )]
		public CBoolean hideDomainRegistrationButtons;

		[PSAXml( "hide-certificate-purchasing-buttons" )]
		public CBoolean hideCertificatePurchasingButtons;

		[PSAXml( "hide-extra-services-buttons" )]
		public CBoolean hideExtraServicesButtons;

		[PSAXml( "hide-mail-bouncing-controls" )]
		public CBoolean hideMailBouncingControls;

		[PSAXml( "domain-registration-url" )]
		public string domainRegistrationUrl;

		[PSAXml( "domain-management-url" )]
		public string domainManagementUrl;

		[PSAXml( "cert-purchasing-url" )]
		public string certPurchasingUrl;

		[PSAXml( "mpc-portal-url" )]
		public string mpcPortalUrl;
	}

	#endregion

	#region >> Notifications <<

	public class Notifications
	{
		/// <summary>
		/// A CInt rather than a string, unlike most numbers in this file.
		/// </summary>
		[PSAXml( "expiration-warning-days" )]
		public CInt expirationWarningDays;

		/// <summary>
		/// One 'notification' element per entry, although the list field is named notifications.
		/// </summary>
		[PSAXmlElement( "notification" )]
		public List<Notification> notifications;
	}

	public class Notification
	{
		[PSAXml]
		public string code;

		/// <summary>
		/// One flag per recipient kind, written as the attributes send2admin, send2reseller,
		/// send2client and send2email.
		/// </summary>
		[PSAXml]
		public CBoolean send2admin;

		[PSAXml]
		public CBoolean send2reseller;

		[PSAXml]
		public CBoolean send2client;

		[PSAXml]
		public CBoolean send2email;

		[PSAXml]
		public string email;

		[PSAXml]
		public string subj;

		/// <summary>
		/// The text is a NoticeText, which derives from EncodingElementEntity, not a plain string
		/// like subj.
		/// </summary>
		[PSAXmlElement( "notice-text" )]
		public NoticeText noticeText;
	}

	public class NoticeText : EncodingElementEntity
	{
		/// <summary>
		/// Hands the text to the EncodingElementEntity base.
		/// </summary>
		public NoticeText( string Value )
			: base( Value ) { }
	}

	#endregion

	#region >> Mail, DNS and file sharing settings <<

	/// <summary>
	/// Server-wide mail settings; certificate is the hash of the inbound certificate's key.
	/// </summary>
	public class MailSettings
	{
		[PSAXml]
		public RelayEntity relay;

		[PSAXml( "pop-auth" )]
		public CBoolean popAuth;

		[PSAXml( "smtp-auth" )]
		public CBoolean smtpAuth;

		/// <summary>
		/// Times and sizes here are held as strings, so no number checks happen in this class.
		/// </summary>
		[PSAXml( "poplock-time" )]
		public string poplockTime;

		[PSAXml( "max-letter-size" )]
		public string maxLetterSize;

		[PSAXml( "message-submission" )]
		public CBoolean messageSubmission;

		[PSAXml( "use-vocabulary" )]
		public CBoolean useVocabulary;

		[PSAXml( "sign-outgoing-mail" )]
		public CBoolean signOutgoingMail;

		[PSAXml( "dmarc-enabled" )]
		public CBoolean dmarcEnabled;

		[PSAXml]
		public string certificate;

		[PSAXmlElement]
		public Rbl rbl;

		/// <summary>
		/// The black list, the white list and the DNS common ACL all share ListItems, with each
		/// item written as a 'list-item' element whose text is the entry.
		/// </summary>
		[PSAXmlElement( "black-list" )]
		public ListItems blackList;

		[PSAXmlElement( "white-list" )]
		public ListItems whiteList;

		/// <summary>
		/// One 'external-webmail' element per entry, with no container.
		/// </summary>
		[PSAXmlElement( "external-webmail" )]
		public List<ExternalWebmail> externalWebmails;

		/// <summary>
		/// Has the same outgoing-messages container shape as the domain and mail user preferences.
		/// </summary>
		[PSAXmlContainerElement( "outgoing-messages", "parameter" )]
		public List<NameValueElement> outgoingMessages;
	}

	/// <summary>
	/// Real-time blackhole lists: whether they are used, and the servers (comma separated).
	/// </summary>
	public class Rbl
	{
		[PSAXml]
		public CBoolean status;

		/// <summary>
		/// All servers go in one comma separated string, so two servers x and y become 'x,y'.
		/// </summary>
		[PSAXml( "rbl-server" )]
		public string rblServer;
	}

	public class ListItems
	{
		[PSAXmlElement( "list-item" )]
		public List<ListItem> listItem;
	}

	public class ListItem : TextTypeEntity
	{
		public ListItem( string Value )
			: base( Value ) { }
	}

	public class ExternalWebmail
	{
		/// <summary>
		/// Like UpdateSettings, turns the plain enabled flag into a CBoolean.
		/// </summary>
		public ExternalWebmail( string name, string url, bool enabled )
		{
			this.name = name;
			this.url = url;
			this.enabled = new CBoolean( enabled );
		}

		[PSAXml]
		public string name;

		[PSAXml]
		public string url;

		[PSAXml]
		public CBoolean enabled;
	}

	/// <summary>
	/// The DNS server: recursion, the zone template and the hosts allowed to transfer zones.
	/// </summary>
	public class DnsSettings
	{
		[PSAXml]
		public DnsSettingsRecursionEntity recursion;

		[PSAXml( "subdomain-own-zones" )]
		public CBoolean subdomainOwnZones;

		/// <summary>
		/// The DNS zone template reuses the DnsZone class.
		/// </summary>
		[PSAXmlElement( "dns-zone" )]
		public DnsZone dnsZone;

		[PSAXmlElement( "common-acl" )]
		public ListItems commonAcl;
	}

	public class FileSharingServerSettings
	{
		/// <summary>
		/// One 'file-sharing-server-setting' element per entry.
		/// </summary>
		[PSAXmlElement( "file-sharing-server-setting" )]
		public List<FileSharingSetting> fileSharingServerSetting;
	}

	public class FileSharingSetting
	{
		/// <summary>
		/// name uses the FileSharingSettingType type rather than a string, while value is free
		/// text.
		/// </summary>
		[PSAXml]
		public FileSharingSettingType name;

		[PSAXml]
		public string value;
	}

	/// <summary>
	/// A shared file reachable by a secret link.
	/// </summary>
	public class FileSharingUnlistedFile
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public string path;

		[PSAXml]
		public string salt;

		/// <summary>
		/// creationDate is a plain string here, not a CDate like the reseller's cr-date.
		/// </summary>
		[PSAXml( "creation-date" )]
		public string creationDate;

		/// <summary>
		/// A plain int, so it cannot be null and is 0 unless set.
		/// </summary>
		[PSAXml]
		public int expiration;
	}

	#endregion
}
