/*
 * Moves web server configuration between addresses by running websrvmng.exe --change-ip-address.
 * Commit goes from the map's old address to its new one, and Rollback runs the same command with
 * the two swapped.
 */
namespace reconfigurator
{
	class WWWSiteReconfigure : IReconfigureIPTransactionEntry
	{
		IPAddressMap map;

		public WWWSiteReconfigure(IPAddressMap _map)
		{
			map = _map;
		}

		#region IReconfigureIPTransactionEntry Members

		public void Commit()
		{
			Utility.execUtil("websrvmng.exe", "--change-ip-address --old-ip-address=" +
				map.Old.Address + " --new-ip-address=" + map.New.Address, true);
		}

		public void Rollback()
		{
			Utility.execUtil("websrvmng.exe", "--change-ip-address --old-ip-address=" +
				map.New.Address + " --new-ip-address=" + map.Old.Address, true);
		}
		#endregion
	}
}
