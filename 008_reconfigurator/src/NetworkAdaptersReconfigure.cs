/*
 * Adds and removes adapter addresses to match a mapping by running ifmng.exe. The constructor
 * reads the current adapter addresses into a table keyed by adapter name. For each checked and
 * mapped entry, it queues the new address if its adapter lacks it, and the old address if its
 * adapter still has it. Commit deletes the queued old addresses before adding the new ones.
 * Rollback deletes the added ones before restoring the removed ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace reconfigurator
{
	class NetworkAdaptersReconfigure : IReconfigureIPTransactionEntry
	{
		private ArrayList addAddresses = new ArrayList();
		private ArrayList removeAddresses = new ArrayList();

		public NetworkAdaptersReconfigure(IPAddressMapping mapping)
		{
			Dictionary<string, List<string>> systemIPs = new Dictionary<string, List<string>>();
			foreach (InterfaceIPAddress ip in ReconfigureIP.GatherAddresses())
			{
				if (!systemIPs.ContainsKey(ip.Name))
				{
					systemIPs.Add(ip.Name, new List<string>());
				}
				systemIPs[ip.Name].Add(ip.FullAddress);
			}

			foreach (IPAddressMap a in mapping)
			{
				List<string> oldIPs;
				// Every mapping entry, checked or not, must name adapters that exist now, or
				// construction throws before anything is queued.
				if (!systemIPs.TryGetValue(a.Old.Name, out oldIPs))
				{
					throw new Exception("Invalid network adapter name: " + a.Old.Name);
				}

				List<string> newIps;
				if (!systemIPs.TryGetValue(a.New.Name, out newIps))
				{
					throw new Exception("Invalid network adapter name: " + a.New.Name);
				}
				
				if (a.Checked && a.Mapped)
				{
					if (!newIps.Contains(a.New.FullAddress))
					{
						addAddresses.Add(a.New);
					}

					if (oldIPs.Contains(a.Old.FullAddress))
					{
						removeAddresses.Add(a.Old);
					}
				}
			}
		}
		#region IReconfigureIPTransactionEntry Members

		public void Commit()
		{
			foreach (InterfaceIPAddress pl in removeAddresses)
			{
				Utility.execUtil("ifmng.exe","--del " + pl.Address.ToString(), false);
			}

            foreach (InterfaceIPAddress pl in addAddresses)
            {
				Utility.execUtil("ifmng.exe", String.Format("--add {0} {1} {2}", pl.Name, pl.Address, pl.MaskString), false);
			}
		}

		public void Rollback()
		{
			foreach (InterfaceIPAddress pl in addAddresses)
			{
				Utility.execUtil("ifmng.exe","--del " + pl.Address.ToString(), false);
			}

            foreach (InterfaceIPAddress pl in removeAddresses)
            {
				Utility.execUtil("ifmng.exe", String.Format("--add {0} {1} {2}", pl.Name, pl.Address, pl.MaskString), false);
			}
		}
		#endregion
	}
}
