using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Users <<

	public sealed class Users
	{
		[PSAXmlElement]
		public List<User> user;
	}

	/// <summary>
	/// A panel user (login) of an account.
	/// </summary>
	public class User
	{
		public User( string name )
		{ this.name = name; }

		[PSAXml]
		public string id;

		[PSAXml]
		public string guid;

		[PSAXml]
		public string name;

		[PSAXml]
		public string contact;

		[PSAXml]
		public string email;

		[PSAXml( "cr-date" )]
		public CDate crDate;

		[PSAXml( "is-built-in" )]
		public CBoolean isBuiltIn;

		[PSAXml( "is-domain-admin" )]
		public CBoolean isDomainAdmin;

		[PSAXml( "external-email" )]
		public CBoolean externalEmail;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml( "file-sharing-id" )]
		public string fileSharingId;

		[PSAXml( "subscription-name" )]
		public string subscriptionName;

		[PSAXmlElement]
		public UserProperties properties;

		[PSAXmlElement( "limits-and-permissions" )]
		public UserLimitsAndPermissions limitsAndPermissions;

		[PSAXmlContainerElement( "contact-info", "pinfo" )]
		public List<PInfo> pinfos;
	}

	public class UserProperties
	{
		[PSAXmlElement]
		public Password password;

		[PSAXmlElement]
		public Status status;
	}

	/// <summary>
	/// The user's role (by name) and the applications assigned to the user.
	/// </summary>
	public class UserLimitsAndPermissions
	{
		[PSAXmlElement( "role-ref" )]
		public string roleRef;

		/// <summary>
		/// Starts empty: the dumper adds to it after setting roleRef.
		/// </summary>
		[PSAXmlElement( "assigned-application" )]
		public List<string> assignedApplication = new List<string>();
	}

	#endregion

	#region >> Roles <<

	public sealed class Roles
	{
		[PSAXmlElement]
		public List<Role> role;
	}

	public class Role
	{
		public Role( string id, string name )
		{
			this.id = id;
			this.name = name;
		}

		[PSAXml]
		public string id;

		[PSAXml]
		public string name;

		[PSAXml( "is-built-in" )]
		public CBoolean isBuiltIn;

		[PSAXmlElement( "limits-and-permissions" )]
		public RoleLimitsAndPermissions limitsAndPermissions;
	}

	public class RoleLimitsAndPermissions
	{
		[PSAXmlElement]
		public List<RolePermission> permission;

		[PSAXmlElement( "service-permission" )]
		public List<RoleServicePermission> servicePermission;
	}

	/// <summary>
	/// A general permission of a role and whether it is allowed.
	/// </summary>
	public class RolePermission
	{
		public RolePermission( string name, CBoolean value )
		{
			this.name = name;
			this.value = value;
		}

		[PSAXml]
		public string name;

		[PSAXml]
		public CBoolean value;
	}

	/// <summary>
	/// A role's permission on a service instance (e.g. file sharing), found by the provider's
	/// class name and the instance's external id.
	/// </summary>
	public class RoleServicePermission
	{
		public RoleServicePermission( string classname, string permissionCode, string permissionClass,
			string externalId, string description, bool value )
		{
			this.classname = classname;
			this.permissionCode = permissionCode;
			this.permissionClass = permissionClass;
			this.externalId = externalId;
			this.description = description;
			this.value = new CBoolean( value );
		}

		[PSAXml]
		public string classname;

		[PSAXml( "permission-code" )]
		public string permissionCode;

		[PSAXml( "class" )]
		public string permissionClass;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml]
		public string description;

		[PSAXml]
		public CBoolean value;
	}

	#endregion
}
