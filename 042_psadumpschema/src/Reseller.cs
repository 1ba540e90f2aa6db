/*
 * Describes a reseller for the dump. Resellers wraps the list so that each Reseller is written to
 * its own file and referenced by a 'reseller-info' element. A Reseller exposes its name, guid and
 * content through the named-object, reference and content-owner interfaces. It also holds its
 * attributes, preferences, properties, limits, IP pool, clients, domains, users, roles and
 * extensions.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Reseller classes <<

	/// <summary>
	/// Resellers are written as references under "reseller-info" rather than inline.
	/// </summary>
	public sealed class Resellers
	{
		/// <summary>
		/// Uses the same reference mapping as the reseller list of MigrationDump.
		/// </summary>
		[PSAReferenceXmlElement( "reseller", "reseller-info" )]
		public List<Reseller> reseller;
	}

	/// <summary>
	/// A reseller owns clients besides everything a client owns, and is itself referenced by guid.
	/// Its users, roles and extensions are dumped through a Client and copied here.
	/// </summary>
	public class Reseller : INamedDumpObject, IXmlReference, IContentOwner
	{
		/// <summary>
		/// Sets only id, name and guid; every other field keeps its default until assigned.
		/// </summary>
		public Reseller( string id, string name, string guid )
		{
			this.id = id;
			this.name = name;
			this.guid = guid;
		}

		#region INamedDumpObject Members

		/// <summary>
		/// Name, Guid and Content return the lowercase fields directly, so assigning a field later
		/// changes what they return.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		#endregion

		#region IXmlReference Members

		public string Guid
		{
			get { return guid; }
		}

		#endregion

		#region IContentOwner Members

		public Content Content
		{
			get { return content; }
		}

		#endregion

		#region <<< Base element >>>

		[PSAXml]
		public string id;

		[PSAXml]
		public string guid;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml]
		public string name;

		[PSAXml]
		public string contact;

		[PSAXml( "cr-date" )]
		public CDate crDate;

		[PSAXml( "max-button-length" )]
		public string maxButtonLength;

		[PSAXml]
		public string skin;

		[PSAXml( "lock-screen" )]
		public CBoolean lockScreen;

		/// <summary>
		/// The field keeps its underscore, but the attribute is 'vendor-guid'.
		/// </summary>
		[PSAXml( "vendor-guid" )]
		public string vendor_guid;

		#endregion

		#region <<< Schema related properties >>>

		[PSAXmlElement]
		public Content content;

		[PSAXmlElement]
		public ResellerPreferences preferences;

		[PSAXmlElement]
		public ResellerProperties properties;

		[PSAXmlElement( "limits-and-permissions" )]
		public ResellerLimitsAndPermissions limitsAndPermissions;

		/// <summary>
		/// No element name is given, so the element takes the field's own name, 'ip_pool'.
		/// </summary>
		[PSAXmlElement]
		public IpPool ip_pool;

		[PSAXmlElement( "sapp-pool" )]
		public SAppPool sappPool;

		[PSAXmlElement]
		public string traffic;

		[PSAXmlElement]
		public Clients clients;

		[PSAXmlElement]
		public Domains domains;

		[PSAXmlElement]
		public Users users;

		[PSAXmlElement]
		public Roles roles;

		[PSAXmlContainerElement( "extensions", "extension" )]
		public List<Extension> extensions;

		#endregion
	}

	/// <summary>
	/// Reseller-level preferences; like the client's, plus the client templates.
	/// </summary>
	public class ResellerPreferences
	{
		[PSAXmlElement]
		public List<PInfo> pinfo;

		[PSAXmlElement( "client-template" )]
		public List<Template> clientTemplate;

		[PSAXmlElement( "domain-template" )]
		public List<Template> domainTemplate;

		[PSAXmlElement( "custom-button" )]
		public List<Custombutton> customButton;

		/// <summary>
		/// The 'iis-application-pool' element is taken ready made; IisApplicationPool itself has no
		/// fields.
		/// </summary>
		[PSAEmbeddedElement( "iis-application-pool" )]
		public IEmbeddedElement<IisApplicationPool> iisAppPool;

		[PSAXmlElement]
		public Subscription subscription;

		[PSAXmlElement( "aps-bundle" )]
		public ApsBundle apsBundle;

		[PSAXmlElement( "descriptions" )]
		public Descriptions descriptions;
	}

	/// <summary>
	/// Password, status and parameters of a reseller.
	/// </summary>
	public class ResellerProperties
	{
		[PSAXmlElement]
		public Password password;

		[PSAXmlElement]
		public Status status;

		/// <summary>
		/// Parameters go in a 'cl-param' container with one 'param' per name-value entry; an empty
		/// list writes no container.
		/// </summary>
		[PSAXmlContainerElement( "cl-param", "param" )]
		public List<NameValueElement> clParams;
	}

	public class ResellerLimitsAndPermissions
	{
		/// <summary>
		/// Limits and permissions are written as repeated 'limit' and 'permission' elements,
		/// without containers.
		/// </summary>
		[PSAXmlElement]
		public List<Limit> limit;

		[PSAXmlElement]
		public List<Permission> permission;
	}

	#endregion
}
