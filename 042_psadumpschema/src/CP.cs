/*
 * Models client accounts in a dump. Clients wraps the list of Client objects that owners reference
 * under client-info. Client implements the owner interfaces that other code uses to reach its
 * users, roles, domains, extensions and content. As in Admin, the Users and Roles properties
 * unwrap their holders: they return null when a holder is missing and create it on the first
 * write.
 */
using System;
using System.Collections.Generic;

using psadumpschema.Types;
using psadumpschema.ArchiveWriter;

namespace psadumpschema
{
	#region >> Client classes <<

	public class Clients
	{
		/// <summary>
		/// Pairs the element name client with the reference name client-info, which is the key
		/// Admin.XmlReferences uses for this list.
		/// </summary>
		[PSAReferenceXmlElement( "client", "client-info" )]
		public List<Client> client;
	}

	public class Client : INamedDumpObject, IDomainOwner, IUsersOwner, IRolesOwner, IXmlReference, IXmlReferencesOwner, IExtensionOwner, IContentOwner
	{
		/// <summary>
		/// Parameters come in the order id, name, guid, unlike the Admin constructor, which takes
		/// id, guid, name.
		/// </summary>
		public Client( string id, string name, string guid )
		{
			this.id = id;
			this.name = name;
			this.guid = guid;
		}

		#region INamedDumpObject Members

		public string Name
		{
			get { return name; }
		}

		#endregion

		#region IUsersOwner Members

		public List<User> Users
		{
			get
			{
				if ( users != null )
					return users.user;

				return null;
			}
			set
			{
				if ( users == null )
					users = new Users();
				users.user = value;
			}
		}

		#endregion

		#region IRolesOwner Members

		public List<Role> Roles
		{
			get
			{
				if ( roles != null )
					return roles.role;

				return null;
			}
			set
			{
				if ( roles == null )
					roles = new Roles();
				roles.role = value;
			}
		}

		#endregion

		#region IXmlReference Members

		public string Guid
		{
			get { return guid; }
		}

		#endregion

		#region IXmlReferencesOwner Members

		public Dictionary<string, List<IXmlReference>> XmlReferences
		{
			get
			{
				// Only domains are listed as references. A client without a domains holder yields
				// an empty dictionary, not null.
				Dictionary<string, List<IXmlReference>> xmlReferences = new Dictionary<string, List<IXmlReference>>();

				if ( domains != null )
					xmlReferences["domain-info"] = new List<IXmlReference>( domains.domain );

				return xmlReferences;
			}
		}

		#endregion

		#region IExtensionOwner Members

		/// <summary>
		/// Id and Extensions serve the extension-owner contract straight from the id and extensions
		/// fields. Setting Extensions replaces the list object itself.
		/// </summary>
		public string Id
		{
			get { return id; }
		}

		public List<Extension> Extensions
		{
			get { return extensions; }
			set { extensions = value; }
		}

		#endregion

		#region IContentOwner Members

		public Content Content
		{
			get { return content; }
		}

		#endregion

		#region <<< Base element >>>

		/// <summary>
		/// Related dump names kept sorted and without duplicates. Unlike the fields around it, this
		/// field has no PSAXml tag.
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

		[PSAXml( "vendor-guid" )]
		public string vendor_guid;

		[PSAXml( "vendor-login" )]
		public string vendor_login;

		#endregion

		#region <<< Schema related properties >>>

		[PSAXmlElement]
		public Content content;

		[PSAXmlElement]
		public ClientPreferences preferences;

		[PSAXmlElement]
		public ClientProperties properties;

		[PSAXmlElement( "limits-and-permissions" )]
		public ClientLimitsAndPermissions limitsAndPermissions;

		[PSAXmlElement]
		public IpPool ip_pool;

		[PSAXmlElement( "sapp-pool" )]
		public SAppPool sappPool;

		[PSAXmlElement]
		public string traffic;

		[PSAXmlElement]
		public Domains domains;

		[PSAXmlElement]
		public Users users;

		[PSAXmlElement]
		public Roles roles;

		[PSAXmlElement( "pmm-extension-package" )]
		public System.Xml.XmlElement pmmExtensionPackage;

		[PSAXmlContainerElement( "extensions", "extension" )]
		public List<Extension> extensions;

		#endregion
	}

	#endregion
}
