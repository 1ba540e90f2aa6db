/*
 * Models domains and their preference, property, limit and user data. Domains wraps the domain
 * list that owners expose under domain-info references. Domain extends Site with a back link to
 * its owning object and with PHP settings, hosting and ICP data. It reports its guid and name
 * through the reference and naming interfaces.
 */
using System;
using System.Collections.Generic;

using psadumpschema.Types;
using psadumpschema.ArchiveWriter;

namespace psadumpschema
{
	#region >> Domain <<

	public sealed class Domains
	{
		[PSAReferenceXmlElement( "domain", "domain-info" )]
		public List<Domain> domain;
	}

	public sealed class Domain : Site, IXmlReference, INamedDumpObject
	{
		#region << Methods

		/// <summary>
		/// The Name parameter goes to Site along with id, ascName and guid. The parentInSchema
		/// argument is stored only in the untagged ParentInSchema property.
		/// </summary>
		public Domain( string id, string Name, string ascName, string guid, IDomainOwner parentInSchema )
			: base( id, Name, ascName, guid )
		{
			ParentInSchema = parentInSchema;
		}

		#endregion

		#region << Properties

		/// <summary>
		/// The owner this domain sits under, such as a Client or an Admin. It is a plain property,
		/// not a tagged field.
		/// </summary>
		public IDomainOwner ParentInSchema
		{ set; get; }
		#endregion

		#region << Additional elements

		/// <summary>
		/// WriteAfter names the field each element is to follow: php-settings follows domainuser,
		/// phosting follows phpSettings, and icp follows pmmExtensionPackage.
		/// </summary>
		[PSAXmlElement( "php-settings", WriteAfter = "domainuser" )]
		public PhpSettings phpSettings;

		[PSAXmlElement( WriteAfter = "phpSettings" )]
		public DomainPhosting phosting;

		[PSAXmlElement( "icp", WriteAfter = "pmmExtensionPackage" )]
		public IcpParams icp;

		#endregion

		#region IXmlReference Members

		public string Guid
		{
			get { return guid; }
		}

		#endregion

		#region INamedDumpObject Members

		public string Name
		{
			get { return name; }
		}

		#endregion
	}

	public class DomainPreferences
	{
		#region << Additional elements

		/// <summary>
		/// The default domain is marked by an empty element that has no value.
		/// </summary>
		[PSAXmlElement( "default-domain" )]
		public EmptyTypeEntity defaultDomain;

		[PSAXmlElement( "domain-alias" )]
		public List<DomainAlias> domainAlias;

		[PSAXmlElement( "custom-button" )]
		public List<Custombutton> customButton;

		[PSAXmlElement]
		public Subscription subscription;

		[PSAXmlElement( "template-plan-item" )]
		public List<TemplatePlanItem> templatePlanItem;

		[PSAXmlElement("aps-bundle")]
		public ApsBundle apsBundle;

		/// <summary>
		/// Marked by SupportedPanelVersion as supported from panel version 11.0.0.
		/// </summary>
		[PSAXmlElement( "default-db-servers" )]
		[SupportedPanelVersion( FromVersion="11.0.0" )]
		public DbServers defualtDbServers;

		[PSAXmlElement( "descriptions" )]
		public Descriptions descriptions;

		#endregion
	}

	public class DomainAlias
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public CBoolean idn;

		[PSAXml]
		public CBoolean mail;

		[PSAXml]
		public CBoolean web;

		[PSAXml]
		public CBoolean dns;

		[PSAXml( "seo-redirect" )]
		public CBoolean seoRedirect;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXmlElement]
		public Status status;

		[PSAXmlElement("dns-zone")]
		public DnsZone dnsZone;

		[PSAXmlElement( "icp" )]
		public IcpParams icp;
	}

	public class DomainProperties
	{
		[PSAXmlElement]
		public List<Ip> ip;

		[PSAXmlElement( "webspace-status" )]
		public Status webspaceStatus;

		[PSAXmlElement]
		public Status status;

		[PSAXmlElement("dns-zone")]
		public DnsZone dnsZone;

		[PSAXmlContainerElement( "dom-param", "param" )]
		public List<NameValueElement> domParams;

	}

	public class DomainLimitsAndPermissions
	{
		[PSAXmlElement]
		public List<Limit> limit;

		[PSAXmlElement]
		public List<Permission> permission;
	}

	public class DomainUser
	{
		[PSAXml]
		public string contact;

		/// <summary>
		/// Status here is a boolean flag, unlike the Status element used by domains and aliases.
		/// </summary>
		[PSAXml]
		public CBoolean status;

		[PSAXml( "max-button-length" )]
		public string maxButtonLength;

		[PSAXml]
		public string skin;

		[PSAXml( "lock-screen" )]
		public CBoolean lockScreen;

		[PSAXmlElement]
		public Password password;

		[PSAXmlElement]
		public List<PInfo> pinfo;

		[PSAXmlElement]
		public List<Permission> permission;
	}

	public class IcpParams
	{
		[PSAXml( "status" )]
		public CBoolean status;

		[PSAXml( "permit" )]
		public string permit;
	}

	#endregion
}
