/*
 * Holds the administrator's cl-param name/value pairs as a list under one container element.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Admin properties <<

	public class AdminProperties
	{
		[PSAXmlContainerElement( "cl-param", "param" )]
		public List<NameValueElement> clParams;

	}
	#endregion
}
