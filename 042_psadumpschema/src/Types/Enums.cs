/*
 * Pairs each enum with a sealed DumpObject wrapper that keeps only text. The Value setter passes
 * value.ToString(), the member's name, to setStrVal, and the getter turns getStrVal() back into
 * the enum with a case-sensitive Enum.Parse on every read. Some wrappers add Parse(value,
 * isStrict), which goes through ParseEnum and turns an ArgumentException into null or rethrows it.
 * ServiceType, TemplateType, FtpUserPermission and FileSharingSettingType have no wrapper here.
 * Since the text is the member name, renaming or respelling a member changes what is written and
 * what the getter can read back.
 */
using System;

namespace psadumpschema.Types
{
	// Each enum-like value pairs an enum with a DumpObject wrapper that keeps the text written to
	// the XML (the enum name, through the wrapper's map attribute if it has one). Parse reads such
	// a text in any case; an unknown text throws when isStrict, else gives null.

	#region >> Content <<

	/// <summary>
	/// Kind of content a Cid holds; the name is written as the cid's type.
	/// </summary>
	public enum CidType
	{
		/// <summary>
		/// Member names are the exact texts, with their mixed case and underscores; the getter is
		/// case-sensitive, so "HTTPDOCS" would not read back as httpdocs.
		/// </summary>
		CID_TYPE_HTTP_ERRDOC,
		CID_TYPE_MSSQLDB_META,
		CID_TYPE_MSSQLDB_NATIVE,
		CustomButtonIcon,
		EXTENSION_DATA,
		EXTENSION_DISTR,
		PLAN_ITEM_ICON,
		THEME_SKIN,
		appvault_data,
		aspnetData,
		cid_errdocs,
		cid_sbdserver,
		cid_sbdsite,
		domainKey,
		drilldownConfig,
		error_docs,
		file,
		fileSharingData,
		httpdocs,
		httpdocsLogs,
		httpdocsStatisticsAnonFtpstat,
		httpdocsStatisticsFtpstat,
		httpdocsStatisticsWebstat,
		httpsdocsStatisticsWebstatSsl,
		license,
		mail,
		mailSpamAssassinJunkFilter,
		mailname,
		modsecurityData,
		phostingErrdocscfg,
		phostingStatistics,
		phostingSysuserScriptingPhsc,
		relative,
		scriptingPhsc,
		serverKey,
		serverSkel,
		skin,
		sqldump,
		user_data
	}

	public sealed class CidTypeEntity : DumpObject
	{
		public CidTypeEntity( CidType value )
		{ this.Value = value; }

		/// <summary>
		/// Round trip: setting CidType.sqldump stores "sqldump", and each read parses that text
		/// again, since the wrapper has no enum field of its own.
		/// </summary>
		public CidType Value
		{
			get { return ( CidType )Enum.Parse( typeof( CidType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		/// <summary>
		/// Lets a CidTypeEntity stand where a CidType is expected; a null entity throws
		/// NullReferenceException because entity.Value is read, and a stored text naming no member
		/// throws ArgumentException.
		/// </summary>
		public static implicit operator CidType( CidTypeEntity entity )
		{
			return entity.Value;
		}
	}

	/// <summary>
	/// Encoding of an element's text.
	/// </summary>
	public enum Encoding
	{
		/// <summary>
		/// EncodingEntity for this member stores "base64", the text NameValueElement and
		/// EncodingElementEntity carry in their encoding field.
		/// </summary>
		base64
	}

	public sealed class EncodingEntity : DumpObject
	{
		public EncodingEntity( Encoding value )
		{ this.Value = value; }

		public Encoding Value
		{
			get { return ( Encoding )Enum.Parse( typeof( Encoding ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	#endregion

	#region >> Accounts <<

	public enum PasswordType
	{
		plain,
		encrypted,
		hidden,
		cleartext,
		pcs_internal,
		random
	}

	public sealed class PasswordTypeEntity : DumpObject
	{
		public PasswordTypeEntity( PasswordType value )
		{ this.Value = value; }

		public PasswordType Value
		{
			get { return ( PasswordType )Enum.Parse( typeof( PasswordType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		/// <summary>
		/// Builds a new wrapper on each cast, so two casts of PasswordType.hidden give two distinct
		/// objects; being explicit, the cast must be written out.
		/// </summary>
		public static explicit operator PasswordTypeEntity( PasswordType value )
		{
			return new PasswordTypeEntity( value );
		}
	}

	/// <summary>
	/// Names of personal info items; both spellings occur, each where its table uses it.
	/// </summary>
	public enum PInfoName
	{
		/// <summary>
		/// Because the getter is case-sensitive and exact, companyName and company_name, like
		/// personalName and person_name, stay separate members and read back as written.
		/// </summary>
		address,
		city,
		cname,
		companyName,
		company_name,
		country,
		email,
		fax,
		locale,
		organization,
		person_name,
		personalName,
		phone,
		pname,
		state,
		zip
	}

	public sealed class PInfoNameEntity : DumpObject
	{
		public PInfoNameEntity( PInfoName value )
		{ this.Value = value; }

		public PInfoName Value
		{
			get { return ( PInfoName )Enum.Parse( typeof( PInfoName ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	public enum DisabledByName
	{
		/// <summary>
		/// Administrator and admin are distinct members, told apart only by exact spelling and
		/// case.
		/// </summary>
		Administrator,
		DisabledAdmin,
		DisabledClient,
		DisabledReseller,
		Expired,
		ParentAccount,
		admin
	}

	public sealed class DisabledByNameEntity : DumpObject
	{
		public DisabledByNameEntity( DisabledByName value )
		{ this.Value = value; }

		public DisabledByName Value
		{
			get { return ( DisabledByName )Enum.Parse( typeof( DisabledByName ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// Values of a permission; true and false carry a trailing '_' here (keywords) and none in the XML.
	/// </summary>
	public enum PermissionValue
	{
		true_,
		false_
	}

	/// <summary>
	/// The attribute pairs "true_" with "true" and "false_" with "false". The setter passes
	/// "false_" for PermissionValue.false_ to setStrVal, and the getter parses getStrVal() as a
	/// member name, so it must return "true_" or "false_" for Value to read back.
	/// </summary>
	[PSAXmlMap( "true_", "true", "false_", "false" )]
	public sealed class PermissionValueEntity : DumpObject
	{
		public PermissionValueEntity( PermissionValue value )
		{ this.Value = value; }

		public PermissionValue Value
		{
			get { return ( PermissionValue )Enum.Parse( typeof( PermissionValue ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// No wrapper here; Template.type is declared with this enum directly.
	/// </summary>
	public enum TemplateType
	{
		client,
		domain,
		domainDefault,
		reseller
	}

	/// <summary>
	/// Plan item classes (PlanItems.classname).
	/// </summary>
	public enum PlanItemType
	{
		/// <summary>
		/// With one member, any name other than CUSTOM makes the Value getter throw
		/// ArgumentException.
		/// </summary>
		CUSTOM
	}

	public sealed class PlanItemTypeEntity : DumpObject
	{
		public PlanItemTypeEntity( PlanItemType value )
		{ this.Value = value; }

		public PlanItemType Value
		{
			get { return ( PlanItemType )Enum.Parse( typeof( PlanItemType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// Whether an access rule allows or denies the address.
	/// </summary>
	public enum AccessType
	{
		allow,
		deny
	}

	public sealed class AccessTypeEntity : DumpObject
	{
		public AccessTypeEntity( AccessType value )
		{ this.Value = value; }

		public AccessType Value
		{
			get { return ( AccessType )Enum.Parse( typeof( AccessType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		/// <summary>
		/// Defaults to strict, so an unknown text throws here rather than giving null.
		/// </summary>
		public static AccessTypeEntity Parse( string value )
		{
			return Parse( value, true );
		}

		public static AccessTypeEntity Parse( string value, bool isStrict )
		{
			try
			{
				// Every Parse in this file passes true as ParseEnum's last argument; only
				// ArgumentException is caught, so any other exception from ParseEnum passes
				// through whatever isStrict is.
				return new AccessTypeEntity( ( AccessType )ParseEnum( typeof( AccessType ), typeof( AccessTypeEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				// The bare throw rethrows the caught exception with its stack trace, so a strict
				// caller sees ParseEnum's own ArgumentException.
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	/// <summary>
	/// Parameters a custom button adds to its URL.
	/// </summary>
	public enum UrlOptionName
	{
		/// <summary>
		/// The PascalCase names are written as they stand; the member order sets only the numeric
		/// values, which the wrapper never writes.
		/// </summary>
		DomainName,
		ClientLogin,
		ClientPassword,
		CustomerId,
		ClientId,
		DomainId,
		LocaleId,
		UILanguage
	}

	public sealed class UrlOptionNameEntity : DumpObject
	{
		public UrlOptionNameEntity( UrlOptionName value )
		{ this.Value = value; }

		public UrlOptionName Value
		{
			get { return ( UrlOptionName )Enum.Parse( typeof( UrlOptionName ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// Where a custom button is shown (custom_buttons.place, '-' read as '_').
	/// </summary>
	public enum InterfacePlaceType
	{
		/// <summary>
		/// The getter accepts only these five names in exact lower case, navigation included.
		/// </summary>
		admin,
		reseller,
		client,
		domain,
		navigation
	}

	public sealed class InterfacePlaceTypeEntity : DumpObject
	{
		public InterfacePlaceTypeEntity( InterfacePlaceType value )
		{ this.Value = value; }

		public InterfacePlaceType Value
		{
			get { return ( InterfacePlaceType )Enum.Parse( typeof( InterfacePlaceType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	#endregion

	#region >> Server <<

	public enum OsDescription
	{
		Windows
	}

	public sealed class OsDescriptionEntity : DumpObject
	{
		public OsDescriptionEntity( OsDescription value )
		{ this.Value = value; }

		public OsDescription Value
		{
			get { return ( OsDescription )Enum.Parse( typeof( OsDescription ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// How an IP address is given to an account (ip_pool.type); none: not in the account's pool.
	/// </summary>
	public enum IpType
	{
		shared,
		exclusive,
		auxiliary,
		none
	}

	public sealed class IpTypeEntity : DumpObject
	{
		public IpTypeEntity( IpType value )
		{ this.Value = value; }

		/// <summary>
		/// Keeps the text as given, e.g. an account's IP type name; null writes nothing.
		/// </summary>
		public IpTypeEntity( string value )
		{ setStrVal( value ); }

		public IpType Value
		{
			get { return ( IpType )Enum.Parse( typeof( IpType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		/// <summary>
		/// Unlike the string constructor, this wraps the parsed enum, so the stored text becomes
		/// the member's own name: "EXCLUSIVE" becomes IpType.exclusive and is stored as
		/// "exclusive".
		/// </summary>
		public static IpTypeEntity Parse( string value, bool isStrict )
		{
			try
			{
				return new IpTypeEntity( ( IpType )ParseEnum( typeof( IpType ), typeof( IpTypeEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	/// <summary>
	/// Services of a domain; the name in lower case is DomainServices.type.
	/// </summary>
	public enum ServiceType
	{
		/// <summary>
		/// No wrapper here.
		/// </summary>
		mail,
		web,
		maillists
	}

	public enum PanelModeType
	{
		/// <summary>
		/// Underscored names are stored as they stand: PanelModeType.service_provider becomes
		/// "service_provider".
		/// </summary>
		power_user,
		service_provider
	}

	public sealed class PanelModeTypeEntity : DumpObject
	{
		public PanelModeTypeEntity( PanelModeType value )
		{ this.Value = value; }

		public PanelModeType Value
		{
			get { return ( PanelModeType )Enum.Parse( typeof( PanelModeType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	public enum UiModeType
	{
		simple,
		medium,
		basic,
		advanced
	}

	public sealed class UiModeEntity : DumpObject
	{
		public UiModeEntity( UiModeType value )
		{ this.Value = value; }

		public UiModeType Value
		{
			get { return ( UiModeType )Enum.Parse( typeof( UiModeType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// Which traffic is counted.
	/// </summary>
	public enum TrafficDirection
	{
		/// <summary>
		/// bidirectional is its own member, not a combination; the enum has no Flags attribute, and
		/// incoming|outgoing is 0|1 = 1, which is outgoing.
		/// </summary>
		incoming,
		outgoing,
		bidirectional
	}

	public sealed class TrafficDirectionEntity : DumpObject
	{
		public TrafficDirectionEntity( TrafficDirection value )
		{ this.Value = value; }

		public TrafficDirection Value
		{
			get { return ( TrafficDirection )Enum.Parse( typeof( TrafficDirection ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	public enum DiskSpaceCountType
	{
		/// <summary>
		/// Only the unit name is stored; nothing here converts between size and sizeInMB.
		/// </summary>
		size,
		sizeInMB
	}

	public sealed class DiskSpaceCountTypeEntity : DumpObject
	{
		public DiskSpaceCountTypeEntity( DiskSpaceCountType value )
		{ this.Value = value; }

		public DiskSpaceCountType Value
		{
			get { return ( DiskSpaceCountType )Enum.Parse( typeof( DiskSpaceCountType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// File sharing settings (smb_settings names starting with 'fs').
	/// </summary>
	public enum FileSharingSettingType
	{
		fsEnabled,
		fsPublicFolder,
		fsPrivateFolder,
		fsUnlistedFolder
	}

	/// <summary>
	/// Database server kinds (DatabaseServers.type, read in any case).
	/// </summary>
	public enum DatabaseType
	{
		/// <summary>
		/// DatabaseTypeEntity has no Parse, so text read in another case must become a member
		/// before it is wrapped; the getter accepts only "MySql" and "MsSql" exactly.
		/// </summary>
		MySql,
		MsSql
	}

	public sealed class DatabaseTypeEntity : DumpObject
	{
		public DatabaseTypeEntity( DatabaseType value )
		{ this.Value = value; }

		public DatabaseType Value
		{
			get { return ( DatabaseType )Enum.Parse( typeof( DatabaseType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	#endregion

	#region >> Dns <<

	public enum DnsZoneType
	{
		master,
		slave
	}

	public sealed class DnsZoneTypeEntity : DumpObject
	{
		public DnsZoneTypeEntity( DnsZoneType value )
		{ this.Value = value; }

		public DnsZoneType Value
		{
			get { return ( DnsZoneType )Enum.Parse( typeof( DnsZoneType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		/// <summary>
		/// A non-strict caller gets null for an unknown zone type and must check for it before
		/// reading Value.
		/// </summary>
		public static DnsZoneTypeEntity Parse( string value, bool isStrict )
		{
			try
			{
				return new DnsZoneTypeEntity( ( DnsZoneType )ParseEnum( typeof( DnsZoneType ), typeof( DnsZoneTypeEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	/// <summary>
	/// Format of a zone's SOA serial number.
	/// </summary>
	public enum DnsZoneSertialFormat
	{
		/// <summary>
		/// Both names are written exactly as spelled here, capitals included.
		/// </summary>
		UNIXTIMESTAMP,
		YYYYMMDDNN
	}

	public sealed class DnsZoneSertialFormatEntity : DumpObject
	{
		public DnsZoneSertialFormatEntity( DnsZoneSertialFormat value )
		{ this.Value = value; }

		public DnsZoneSertialFormat Value
		{
			get { return ( DnsZoneSertialFormat )Enum.Parse( typeof( DnsZoneSertialFormat ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		public static DnsZoneSertialFormatEntity Parse( string value, bool isStrict )
		{
			try
			{
				return new DnsZoneSertialFormatEntity( ( DnsZoneSertialFormat )ParseEnum( typeof( DnsZoneSertialFormat ), typeof( DnsZoneSertialFormatEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	/// <summary>
	/// SOA parameters: upper case for a domain's zone, lower case for the server's zone template.
	/// </summary>
	public enum DnsZoneParamName
	{
		/// <summary>
		/// TTL has no lower-case twin and minttl no upper-case one, so a name cannot always move
		/// between the two sets by changing case; the case-sensitive getter keeps REFRESH and
		/// refresh apart.
		/// </summary>
		TTL,
		REFRESH,
		RETRY,
		EXPIRE,
		MINIMUM,
		minttl,
		refresh,
		retry,
		expire,
		minimum
	}

	public sealed class DnsZoneParamNameEntity : DumpObject
	{
		public DnsZoneParamNameEntity( DnsZoneParamName value )
		{ this.Value = value; }

		public DnsZoneParamName Value
		{
			get { return ( DnsZoneParamName )Enum.Parse( typeof( DnsZoneParamName ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	public enum DnsZoneParamUnit
	{
		/// <summary>
		/// Units are stored by name only; no durations are attached to SECOND through WEEK here.
		/// </summary>
		SECOND,
		MINUTE,
		HOUR,
		DAY,
		WEEK
	}

	public sealed class DnsZoneParamUnitEntity : DumpObject
	{
		public DnsZoneParamUnitEntity( DnsZoneParamUnit value )
		{ this.Value = value; }

		public DnsZoneParamUnit Value
		{
			get { return ( DnsZoneParamUnit )Enum.Parse( typeof( DnsZoneParamUnit ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// Record types (dns_recs.type, read in any case).
	/// </summary>
	public enum DnsRecType
	{
		/// <summary>
		/// Members are lower case, so a record type parsed from "MX" is stored and written back as
		/// "mx".
		/// </summary>
		a,
		aaaa,
		cname,
		mx,
		ns,
		ptr,
		srv,
		txt,
		caa,
		axfr
	}

	public sealed class DnsRecTypeEntity : DumpObject
	{
		public DnsRecTypeEntity( DnsRecType value )
		{ this.Value = value; }

		public DnsRecType Value
		{
			get { return ( DnsRecType )Enum.Parse( typeof( DnsRecType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		public static DnsRecTypeEntity Parse( string value, bool isStrict )
		{
			try
			{
				return new DnsRecTypeEntity( ( DnsRecType )ParseEnum( typeof( DnsRecType ), typeof( DnsRecTypeEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	public enum DnsSettingsRecursionType
	{
		/// <summary>
		/// Shares allow and deny with AccessType but is a separate enum, so a value of one needs
		/// converting before it goes into the other's wrapper.
		/// </summary>
		allow,
		deny,
		local
	}

	public sealed class DnsSettingsRecursionEntity : DumpObject
	{
		public DnsSettingsRecursionEntity( DnsSettingsRecursionType value )
		{ this.Value = value; }

		public DnsSettingsRecursionType Value
		{
			get { return ( DnsSettingsRecursionType )Enum.Parse( typeof( DnsSettingsRecursionType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	#endregion

	#region >> Mail <<

	/// <summary>
	/// Mail relay modes.
	/// </summary>
	public enum RelayType
	{
		enabled,
		closed,
		auth
	}

	public sealed class RelayEntity : DumpObject
	{
		public RelayEntity( RelayType value )
		{ this.Value = value; }

		public RelayType Value
		{
			get { return ( RelayType )Enum.Parse( typeof( RelayType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		/// <summary>
		/// An unknown relay text yields null only when isStrict is false; callers must handle that
		/// null.
		/// </summary>
		public static RelayEntity Parse( string value, bool isStrict )
		{
			try
			{
				return new RelayEntity( ( RelayType )ParseEnum( typeof( RelayType ), typeof( RelayEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	/// <summary>
	/// On or off: capitalised for spam filters, lower case for autoresponders.
	/// </summary>
	public enum OnOffStatusType
	{
		/// <summary>
		/// Four members for two states: On and on are different values, so a wrapper set to on
		/// stores "on" and compares unequal to On.
		/// </summary>
		On,
		Off,
		on,
		off
	}

	public sealed class OnOffStatusTypeEntity : DumpObject
	{
		public OnOffStatusTypeEntity( OnOffStatusType value )
		{ this.Value = value; }

		public OnOffStatusType Value
		{
			get { return ( OnOffStatusType )Enum.Parse( typeof( OnOffStatusType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// What the spam filter does with spam.
	/// </summary>
	public enum SpamassassinActionType
	{
		Delete,
		Move,
		Tag
	}

	public sealed class SpamassassinActionTypeEntity : DumpObject
	{
		public SpamassassinActionTypeEntity( SpamassassinActionType value )
		{ this.Value = value; }

		public SpamassassinActionType Value
		{
			get { return ( SpamassassinActionType )Enum.Parse( typeof( SpamassassinActionType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// Which mail the antivirus checks.
	/// </summary>
	public enum VirusfilterStateType
	{
		Off,
		Incoming,
		Outgoing,
		/// <summary>
		/// Underscores are stored as they stand, so this member is written as
		/// "Incoming_and_Outgoing".
		/// </summary>
		Incoming_and_Outgoing
	}

	public sealed class VirusfilterStateEntity : DumpObject
	{
		public VirusfilterStateEntity( VirusfilterStateType value )
		{ this.Value = value; }

		public VirusfilterStateType Value
		{
			get { return ( VirusfilterStateType )Enum.Parse( typeof( VirusfilterStateType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// Which antivirus settings mail users may change.
	/// </summary>
	public enum VirusfilterPersonalType
	{
		/// <summary>
		/// Reuses the names Incoming and Outgoing, but the numbers differ: Incoming is 1 in
		/// VirusfilterStateType and 2 here, so casting between the two enums by number changes the
		/// meaning.
		/// </summary>
		All,
		Disallow,
		Incoming,
		Outgoing
	}

	public sealed class VirusfilterPersonalTypeEntity : DumpObject
	{
		public VirusfilterPersonalTypeEntity( VirusfilterPersonalType value )
		{ this.Value = value; }

		public VirusfilterPersonalType Value
		{
			get { return ( VirusfilterPersonalType )Enum.Parse( typeof( VirusfilterPersonalType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	public enum MailAutoresponderLimitName
	{
		/// <summary>
		/// The only limit name, so the getter reads back nothing but "max_messages_per_day".
		/// </summary>
		max_messages_per_day
	}

	public sealed class MailAutoresponderLimitNameEntity : DumpObject
	{
		public MailAutoresponderLimitNameEntity( MailAutoresponderLimitName value )
		{ this.Value = value; }

		public MailAutoresponderLimitName Value
		{
			get { return ( MailAutoresponderLimitName )Enum.Parse( typeof( MailAutoresponderLimitName ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	#endregion

	#region >> Hosting <<

	public enum AnonFtpLimitNameType
	{
		bandwidth,
		diskspace,
		maxConnections
	}

	public sealed class AnonFtpLimitNameTypeEntity : DumpObject
	{
		public AnonFtpLimitNameTypeEntity( AnonFtpLimitNameType value )
		{ this.Value = value; }

		public AnonFtpLimitNameType Value
		{
			get { return ( AnonFtpLimitNameType )Enum.Parse( typeof( AnonFtpLimitNameType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	public enum AnonFtpPermissionNameType
	{
		chdir,
		upload
	}

	public sealed class AnonFtpPermissionNameTypeEntity : DumpObject
	{
		public AnonFtpPermissionNameTypeEntity( AnonFtpPermissionNameType value )
		{ this.Value = value; }

		public AnonFtpPermissionNameType Value
		{
			get { return ( AnonFtpPermissionNameType )Enum.Parse( typeof( AnonFtpPermissionNameType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}
	}

	/// <summary>
	/// No wrapper here.
	/// </summary>
	public enum FtpUserPermission
	{
		read,
		write
	}

	/// <summary>
	/// Log rotation periods (log_rotation.period, read in any case).
	/// </summary>
	public enum LogrotationPeriodType
	{
		Daily,
		Weekly,
		Monthly
	}

	public sealed class LogrotationPeriodTypeEntity : DumpObject
	{
		public LogrotationPeriodTypeEntity( LogrotationPeriodType value )
		{ this.Value = value; }

		public LogrotationPeriodType Value
		{
			get { return ( LogrotationPeriodType )Enum.Parse( typeof( LogrotationPeriodType ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		public static LogrotationPeriodTypeEntity Parse( string value, bool isStrict )
		{
			try
			{
				// Stores the member's capitalised name, so "daily" matched by ParseEnum becomes
				// "Daily".
				return new LogrotationPeriodTypeEntity( ( LogrotationPeriodType )ParseEnum( typeof( LogrotationPeriodType ), typeof( LogrotationPeriodTypeEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	/// <summary>
	/// Web statistics programs (hosting.webstat).
	/// </summary>
	public enum WebstatValue
	{
		/// <summary>
		/// none is an ordinary member: Parse("none", true) gives a wrapper storing "none"; null
		/// comes only from an unknown text when isStrict is false.
		/// </summary>
		none,
		webalizer,
		awstats
	}

	public sealed class WebstatValueEntity : DumpObject
	{
		public WebstatValueEntity( WebstatValue value )
		{ this.Value = value; }

		public WebstatValue Value
		{
			get { return ( WebstatValue )Enum.Parse( typeof( WebstatValue ), getStrVal() ); }
			set { setStrVal( value.ToString() ); }
		}

		public static WebstatValueEntity Parse( string value, bool isStrict )
		{
			try
			{
				return new WebstatValueEntity( ( WebstatValue )ParseEnum( typeof( WebstatValue ), typeof( WebstatValueEntity ), value, true ) );
			}
			catch ( ArgumentException )
			{
				if ( isStrict )
					throw;
				return null;
			}
		}
	}

	#endregion
}
