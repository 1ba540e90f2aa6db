/*
 * Groups a client's preference data: personal info, domain templates, custom buttons,
 * subscription, APS bundle filter and IIS application pool.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> ClientPreferences <<

	public class ClientPreferences
	{
		#region << Fields

		[PSAXmlElement]
		public List<PInfo> pinfo;

		[PSAXmlElement( "domain-template" )]
		public List<Template> domainTemplate;

		[PSAXmlElement( "custom-button" )]
		public List<Custombutton> customButton;

		/// <summary>
		/// Typed as IEmbeddedElement and tagged PSAEmbeddedElement, rather than being a plain
		/// element field.
		/// </summary>
		[PSAEmbeddedElement( "iis-application-pool" )]
		public IEmbeddedElement<IisApplicationPool> iisAppPool;

		[PSAXmlElement]
		public Subscription subscription;

		[PSAXmlElement( "aps-bundle" )]
		public ApsBundle apsBundle;
		#endregion
	}
	#endregion
}
