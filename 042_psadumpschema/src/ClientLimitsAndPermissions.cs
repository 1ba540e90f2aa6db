/*
 * Holds a client's limit and permission entries as two separate lists.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> ClientLimitsAndPermissions <<

	public class ClientLimitsAndPermissions
	{
		[PSAXmlElement]
		public List<Limit> limit;

		[PSAXmlElement]
		public List<Permission> permission;
	}

	#endregion
}
