/*
 * Adds nothing to PmmCliParams and uses its members unchanged.
 */
using System.Xml.XPath;

namespace pmm_back_compat_common
{
	public class PmmCliOverviewParams : PmmCliParams
	{
	}
}
