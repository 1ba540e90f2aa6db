using System.Collections.Generic;

namespace psadumpschema
{
	#region >> Owner and reference interfaces <<

	/// <summary>
	/// An object known by a name, e.g. in logs and file names.
	/// </summary>
	public interface INamedDumpObject
	{
		string Name { get; }
	}

	/// <summary>
	/// An object written to its own file and referenced from its owner by guid.
	/// </summary>
	public interface IXmlReference
	{
		string Guid { get; }
	}

	/// <summary>
	/// An object whose file holds references to other objects, keyed by the reference element's
	/// name (e.g. "client-info").
	/// </summary>
	public interface IXmlReferencesOwner
	{
		Dictionary<string, List<IXmlReference>> XmlReferences { get; }
	}

	/// <summary>
	/// An owner of domains: the dump itself, the admin, a reseller or a client.
	/// </summary>
	public interface IDomainOwner
	{
	}

	public interface IUsersOwner
	{
		List<User> Users { get; set; }
	}

	public interface IRolesOwner
	{
		List<Role> Roles { get; set; }
	}

	public interface IExtensionOwner
	{
		string Id { get; }

		List<Extension> Extensions { get; set; }
	}

	public interface IContentOwner
	{
		Content Content { get; }
	}

	#endregion
}
