using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Status <<

	/// <summary>
	/// Either enabled (an empty element) or disabled by one or more reasons.
	/// </summary>
	public class Status
	{
		[PSAXmlElement]
		public DumpObject enabled;

		[PSAXmlElement( "disabled-by" )]
		public List<DisabledBy> disabledBy;
	}

	public class DisabledBy
	{
		[PSAXml]
		public DisabledByNameEntity name;
	}

	#endregion

	#region >> Limits, permissions and personal info <<

	/// <summary>
	/// The limit's value is the element text; its name is an attribute.
	/// </summary>
	public class Limit : TextTypeEntity
	{
		public Limit( string name, string Value )
			: base( Value )
		{ this.name = name; }

		[PSAXml]
		public string name;
	}

	public class Permission
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public PermissionValueEntity value;
	}

	/// <summary>
	/// One item of personal info: the value is the text, its name an attribute.
	/// </summary>
	public class PInfo : TextTypeEntity
	{
		public PInfo( string Value )
			: base( Value ) { }

		public PInfo( PInfoName name, string Value )
			: base( Value )
		{ this.name = new PInfoNameEntity( name ); }

		[PSAXml]
		public PInfoNameEntity name;
	}

	#endregion

	#region >> IP addresses <<

	public class IpPool
	{
		[PSAXmlElement]
		public List<Ip> ip;
	}

	public class Ip
	{
		[PSAXmlElement( "ip-type" )]
		public IpTypeEntity ipType;

		[PSAXmlElement( "ip-address" )]
		public CIpAddress ipAddress;
	}

	#endregion

	#region >> Subscription <<

	/// <summary>
	/// An account's or domain's subscription to plans.
	/// </summary>
	public class Subscription
	{
		[PSAXml]
		public CBoolean locked;

		[PSAXml]
		public CBoolean synchronized;

		[PSAXml]
		public CBoolean custom;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXmlElement]
		public List<Plan> plan;

		[PSAXmlElement]
		public SubscriptionProperties properties;
	}

	public class SubscriptionProperties
	{
		[PSAXmlElement]
		public List<NameValueElement> property;
	}

	/// <summary>
	/// A plan (template) of a subscription, by guid, with its quantity.
	/// </summary>
	public class Plan
	{
		public Plan( string quantity, string planGuid )
		{
			this.quantity = quantity;
			this.planGuid = planGuid;
		}

		[PSAXml]
		public string quantity;

		[PSAXml( "plan-guid" )]
		public string planGuid;

		[PSAXml( "is-addon" )]
		public CBoolean is_addon;
	}

	#endregion

	#region >> Application pool and related objects <<

	/// <summary>
	/// Pool of applications of an account; nothing of it is dumped yet.
	/// </summary>
	public class SAppPool
	{
	}

	/// <summary>
	/// Settings of an IIS application pool; its XML comes ready made (see PSAEmbeddedElement).
	/// </summary>
	public class IisApplicationPool
	{
	}

	/// <summary>
	/// A site that uses a database.
	/// </summary>
	public class RelatedSite
	{
		[PSAXml]
		public string name;
	}

	#endregion
}
