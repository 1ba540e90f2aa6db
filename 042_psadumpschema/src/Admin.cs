/*
 * Models the administrator record of a dump and exposes it through the owner interfaces that other
 * code uses to reach users, roles and referenced objects. Users and roles sit inside holder
 * objects (Users, Roles), and the interface properties hide that wrapping. Reads give null when a
 * holder is absent, and writes create the holder on demand. XmlReferences builds a dictionary
 * keyed by reference name from whichever of the resellers, clients and domains holders are
 * present.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Admin <<

	public class Admin : INamedDumpObject, IDomainOwner, IUsersOwner, IRolesOwner, IXmlReferencesOwner
	{
		public Admin(string id, string guid, string name)
		{
			this.id = id;
			this.guid = guid;
			this.name = name;
		}

		#region INamedDumpObject Members

		public string Name
		{
			// Returns a fixed value rather than the name field, so every Admin reports "admin"
			// whatever its name is.
			get { return "admin"; }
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

		#region IXmlReferencesOwner Members

		public Dictionary<string, List<IXmlReference>> XmlReferences
		{
			get
			{
				// Built anew on each read, and the List constructor copies each holder's list.
				// Editing the returned map or its lists therefore leaves resellers, clients and
				// domains unchanged.
				Dictionary<string, List<IXmlReference>> xmlReferences = new Dictionary<string, List<IXmlReference>>();

				if ( resellers != null )
					xmlReferences["reseller-info"] = new List<IXmlReference>( resellers.reseller );

				if ( clients != null )
					xmlReferences["client-info"] = new List<IXmlReference>( clients.client );

				if ( domains != null )
					xmlReferences["domain-info"] = new List<IXmlReference>( domains.domain );

				return xmlReferences;
			}
		}

		#endregion

		#region <<< Base element >>>

		[PSAXml]
		public string id;

		[PSAXml]
		public string guid;

		[PSAXml]
		public string name;

		#endregion

		#region <<< Schema related properties >>>

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml]
		public string skin;

		[PSAXml( "max-button-length" )]
		public string maxButtonLength;

		[PSAXml( "send-announce" )]
		public CBoolean sendAnnounce;

		[PSAXmlElement]
		public Resellers resellers;

		[PSAXmlElement]
		public Clients clients;

		[PSAXmlElement]
		public Domains domains;

		[PSAXmlElement]
		public Users users;

		[PSAXmlElement]
		public Roles roles;

		[PSAXmlElement]
		public AdminPreferences preferences;

		[PSAXmlElement]
		public AdminProperties properties;

		[PSAXmlContainerElement( "limits-and-permissions", "permission" )]
		public List<Permission> permissions;

		#endregion
	}
	#endregion
}
