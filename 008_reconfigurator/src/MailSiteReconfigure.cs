/*
 * Assigns mail ports to a remapped address when the mail provider supports per-address listen
 * ports. The constructor queries the provider once, so the feature flags stay fixed for the
 * object's lifetime. Commit runs mailmng.exe to assign ports to the new address, and Rollback
 * removes ports from that same address.
 */
using MailProviderProxy;
using PSA.mailmng;
using System.Net.Sockets;

namespace reconfigurator
{
	class MailSiteReconfigure : IReconfigureIPTransactionEntry
	{
		IPAddressMap map;
		bool bListenOnSingleIp;
		bool bIPv6Supported;

		public MailSiteReconfigure(IPAddressMap _map)
		{
			map = _map;

			using (MailProviderProxy.MailProviderProxy provider = MailProviderProxy.MailProviderProxy.getMailProvider())
			{
				bListenOnSingleIp = provider.hasFeature(MailProviderFeature.LISTEN_PORTS);
				bIPv6Supported = provider.hasFeature(MailProviderFeature.IPV6);
			}
		}
		#region IReconfigureIPTransactionEntry Members

		public void Commit()
		{
			// An IPv6 new address is handled only if the provider reports IPv6 support. Rollback
			// repeats this test, so it acts exactly when Commit did.
			if (bListenOnSingleIp && (bIPv6Supported || AddressFamily.InterNetwork == map.New.Address.AddressFamily))
			{
				Utility.execUtil("mailmng.exe", "--assign-ports-to-ip --ip=" + map.New.Address, false);
			}
		}

		public void Rollback()
		{
			if (bListenOnSingleIp && (bIPv6Supported || AddressFamily.InterNetwork == map.New.Address.AddressFamily))
			{
				Utility.execUtil("mailmng.exe", "--remove-ports-from-ip --ip=" + map.New.Address, false);
			}
		}
		#endregion
	}
}
