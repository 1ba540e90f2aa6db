/*
 * Holds a list of content containers and totals the sizes of their files.
 */
using System.Collections.Generic;

namespace psadumpschema
{
	#region >> Content <<

	public class Content
	{
		[PSAXmlElement]
		public List<Cid> cid = new List<Cid>();

		public long getContentSize()
		{
			long result = 0;

			if ( cid != null && cid.Count > 0 )
			{
				foreach ( Cid item in cid )
				{
					if ( item.ContentFile != null )
					{
						// Referrer containers are skipped, and only files with a size are added.
						// For example, sizes 10, null and 5 give 15.
						if ( item.referrer == null || item.referrer.Value == false )
						{
							foreach ( ContentFile i in item.ContentFile )
							{
								if ( i.size != null ) result += i.size.Value;
							}
						}
					}
				}
			}

			return result;
		}
	}

	#endregion
}
