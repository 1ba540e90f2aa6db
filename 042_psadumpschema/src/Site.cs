/*
 * Holds one site's data as fields tagged for the dump XML. PSAXml fields carry its identity and
 * ownership values, and PSAXmlElement and PSAXmlContainerElement fields hold nested sections such
 * as hosting, mail, databases and certificates; a string argument gives the XML name where it
 * differs from the field. Site also implements IExtensionOwner through properties backed by those
 * same fields. Sites groups several Site objects in one array.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Site <<

	/// <summary>
	/// A site: the common part of domains and of the sites of a webspace.
	/// </summary>
	public class Site : IExtensionOwner
	{
		/// <summary>
		/// Sets only the four identity fields; every other field, including relatedDumps and the
		/// nested sections, stays null until it is assigned.
		/// </summary>
		public Site( string id, string name, string ascName, string guid )
		{
			this.id = id;
			this.name = name;
			this.ascName = ascName;
			this.guid = guid;
		}

		#region IExtensionOwner Members

		public string Id
		{
			get { return id; }
		}

		/// <summary>
		/// Reads and replaces the same list as the extensions field below, so assigning through
		/// IExtensionOwner changes what is written under extensions/extension.
		/// </summary>
		public List<Extension> Extensions
		{
			get { return extensions; }
			set { extensions = value; }
		}

		#endregion

		#region <<< Base element >>>

		/// <summary>
		/// Carries no PSAXml attribute, unlike the fields after it; as a SortedSet it keeps names
		/// unique and sorted, so adding a name twice leaves one entry.
		/// </summary>
		public SortedSet<string> relatedDumps;

		[PSAXml]
		public string id;

		[PSAXml]
		public string guid;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml( "owner-guid" )]
		public string ownerGuid;

		[PSAXml( "owner-name" )]
		public string ownerName;

		[PSAXml]
		public string name;

		/// <summary>
		/// The name in ASCII (IDN encoded).
		/// </summary>
		[PSAXml( "asc-name" )]
		public string ascName;

		[PSAXml( "parent-domain-name" )]
		public string parentDomainName;

		[PSAXml]
		public CBoolean www;

		[PSAXml( "cr-date" )]
		public CDate crDate;

		[PSAXml( "vendor-guid" )]
		public string vendor_guid;

		[PSAXml( "vendor-login" )]
		public string vendor_login;

		#endregion

		#region <<< Schema related properties >>>

		[PSAXmlElement]
		public DomainPreferences preferences;

		[PSAXmlElement]
		public DomainProperties properties;

		[PSAXmlElement( "limits-and-permissions" )]
		public DomainLimitsAndPermissions limitsAndPermissions;

		[PSAXmlElement]
		public Mailsystem mailsystem;

		[PSAXmlElement]
		public Databases databases;

		[PSAXmlElement]
		public MailLists maillists;

		[PSAXmlElement]
		public string traffic;

		[PSAXmlContainerElement( "certificates", "certificate" )]
		public List<Certificate> certificates;

		[PSAXmlElement]
		public DomainUser domainuser;

		[PSAXmlElement]
		public Phosting phosting;

		/// <summary>
		/// Both this field and the next use Forwarding; only the element name given here tells
		/// shosting from fhosting, so moving an object between the two fields changes its element.
		/// </summary>
		[PSAXmlElement( "shosting" )]
		public Forwarding shostingObject;

		[PSAXmlElement( "fhosting" )]
		public Forwarding fhostingObject;

		[PSAXmlElement( "odbc-dsn" )]
		public List<OdbcDsn> odbcDsn;

		[PSAXmlElement( "pmm-extension-package" )]
		public System.Xml.XmlElement pmmExtensionPackage;

		[PSAXmlContainerElement( "extensions", "extension" )]
		public List<Extension> extensions;

		#endregion
	}

	/// <summary>
	/// The sites of a webspace, written inside its hosting.
	/// </summary>
	public sealed class Sites
	{
		[PSAXmlElement]
		public Site[] site;
	}

	#endregion
}
