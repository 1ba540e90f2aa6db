/*
 * Holds a client's password, status and a list of cl-param name/value pairs under one container.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> ClientProperties <<

	public class ClientProperties
	{
		[PSAXmlElement]
		public Password password;

		[PSAXmlElement]
		public Status status;

		[PSAXmlContainerElement( "cl-param", "param" )]
		public List<NameValueElement> clParams;
	}

	#endregion
}
