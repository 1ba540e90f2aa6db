using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Templates (plans) <<

	/// <summary>
	/// The admin's plans of each kind, and the plan items they may use.
	/// </summary>
	public class AccountTemplates
	{
		[PSAXmlElement( "domain-template" )]
		public List<Template> domainTemplate;

		[PSAXmlElement( "client-template" )]
		public List<Template> clientTemplate;

		[PSAXmlElement( "reseller-template" )]
		public List<Template> resellerTemplate;

		[PSAXmlElement( "plan-item" )]
		public List<PlanItem> planItem;
	}

	/// <summary>
	/// A plan: its settings are template items; pool, bundle, PHP settings and plan items have
	/// their own elements.
	/// </summary>
	public class Template
	{
		public Template( string id, TemplateType type )
		{
			this.id = id;
			this.type = type;
		}

		[PSAXml]
		public string id;

		[PSAXml]
		public string guid;

		[PSAXml]
		public string name;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXml]
		public TemplateType type;

		[PSAXml]
		public CBoolean shared;

		[PSAXmlElement]
		public IpPool ip_pool;

		[PSAXmlElement]
		public LogRotation logrotation;

		[PSAXmlElement( "template-item" )]
		public List<TemplateItem> templateItem;

		[PSAXmlElement( "template-plan-item" )]
		public List<TemplatePlanItem> templatePlanItem;

		[PSAXmlElement( "aps-bundle" )]
		public ApsBundle apsBundle;

		[PSAXmlElement( "php-settings" )]
		public PhpSettings phpSettings;

		[PSAXmlElement( "default-db-servers" )]
		[SupportedPanelVersion( FromVersion = "11.0.0" )]
		public DbServers defualtDbServers;
	}

	/// <summary>
	/// One setting of a plan: the value is the text, its name an attribute.
	/// </summary>
	public class TemplateItem : TextTypeEntity
	{
		public TemplateItem( string Value )
			: base( Value ) { }

		public TemplateItem( string name, string Value )
			: base( Value )
		{ this.name = name; }

		[PSAXml]
		public string name;
	}

	#endregion

	#region >> Plan items <<

	/// <summary>
	/// An item that plans can offer, e.g. a custom button.
	/// </summary>
	public class PlanItem
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public string guid;

		[PSAXml]
		public PlanItemTypeEntity type;

		[PSAXml]
		public CBoolean visible;

		[PSAXmlElement]
		public Applicable applicable;

		[PSAXmlElement]
		public PlanItemProperties properties;

		[PSAXmlElement]
		public Content content;
	}

	/// <summary>
	/// What a plan item applies to: each present target is an empty element.
	/// </summary>
	public class Applicable
	{
		[PSAXmlElement]
		public DumpObject subscription;

		[PSAXmlElement]
		public DumpObject email;

		[PSAXmlElement]
		public DumpObject site;
	}

	public class PlanItemProperties
	{
		[PSAXmlElement( "plan-item-property" )]
		public List<PlanItemProperty> planItemProperty;
	}

	public class PlanItemProperty : TextTypeEntity
	{
		public PlanItemProperty( string name, string Value )
			: base( Value )
		{ this.name = name; }

		[PSAXml]
		public string name;
	}

	#endregion
}
