/*
 * Names three access levels with distinct power-of-two values: admin, reseller, client.
 */
namespace psa9dumpagent
{
	public enum CustomButtonLevel
	{
		admin = 1,
		reseller = 2,
		client = 4
	}
}
