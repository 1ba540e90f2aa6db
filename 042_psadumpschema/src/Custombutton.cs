/*
 * Describes a custom panel button: its URL, label, priority, placement and display flags, plus
 * optional content, URL options and a template plan item.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Custom button elements <<

	public class Custombutton
	{
		[PSAXml]
		public string url;

		[PSAXml]
		public string text;

		/// <summary>
		/// Sort priority is stored as a string, not a number.
		/// </summary>
		[PSAXml( "sort-priority" )]
		public string sortPriority;

		[PSAXml( "interface-place" )]
		public InterfacePlaceTypeEntity interfacePlace;

		[PSAXml]
		public string conhelp;

		[PSAXml( "open-in-same-frame" )]
		public CBoolean openInSameFrame;

		[PSAXml( "visible-to-sublogins" )]
		public CBoolean visibleToSublogins;

		[PSAXml( "no-frame" )]
		public CBoolean noFrame;

		[PSAXmlElement]
		public Content content;

		[PSAXmlElement( "url-option" )]
		public List<UrlOption> urlOption;

		[PSAXmlElement( "template-plan-item" )]
		public TemplatePlanItem templatePlanItem;
	}

	public class UrlOption
	{
		/// <summary>
		/// The only constructor takes the option name and wraps the enum value in
		/// UrlOptionNameEntity.
		/// </summary>
		public UrlOption( UrlOptionName name )
		{ this.name = new UrlOptionNameEntity( name ); }

		[PSAXml]
		public UrlOptionNameEntity name;
	}

	#endregion
}
