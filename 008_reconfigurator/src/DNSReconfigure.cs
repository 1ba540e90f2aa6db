/*
 * Updates one DNS zone by running dnsmng.exe with --update and the stored domain in quotes. Commit
 * and Rollback issue the identical command.
 */
namespace reconfigurator
{
	class DNSReconfigure : IReconfigureIPTransactionEntry
	{
		private string domain;

		public DNSReconfigure(string dom)
		{
			domain = dom;
		}

		#region IReconfigureIPTransactionEntry Members

		public void Commit()
		{
			Utility.execUtil("dnsmng.exe", "--update --zone-name=\"" + domain + "\"", false);
		}

		public void Rollback()
		{
			Utility.execUtil("dnsmng.exe", "--update --zone-name=\"" + domain + "\"", false);
		}

		#endregion
	}
}
