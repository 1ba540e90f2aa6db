/*
 * Holds free-text descriptions. Each one is tied to an object by name and type, and its text is
 * passed to the TextTypeEntity base.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Descriptions <<

	public sealed class Descriptions
	{
		[PSAXmlElement]
		public List<Description> description;
	}

	public sealed class Description : TextTypeEntity
	{
		public Description( string Value )
			: base( Value ) { }

		[PSAXml( "object-name" )]
		public string objectName;

		[PSAXml( "object-type" )]
		public string objectType;
	}

	#endregion
}
