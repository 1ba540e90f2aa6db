using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using psaobsolete;

namespace reconfigurator
{
	/// <summary>
	/// Change IP Addresses: the panel's addresses (the admin's pool on the local service node), each
	/// with the address it is mapped to. A selected address is mapped to another address, mask or
	/// adapter of this machine; Apply changes the checked, mapped ones: adapters, database, then for
	/// each address its DNS zones, web sites, FTP and mail. When a step fails, the steps done are
	/// rolled back. Instance is the open one, whose database the mapping reads.
	/// </summary>
	public class ReconfigureIP : System.Windows.Forms.Form
	{
		private static ReconfigureIP instance;
		private static DhcpInterfaces dhcp;
		private PSAMySQLDatabase db;
		private IPAddressMapping mapping = new IPAddressMapping();
		private ListView list = new ListView();
		private TextBox address = new TextBox();
		private TextBox mask = new TextBox();
		private ComboBox adapter = new ComboBox();
		private bool ascending = true;

		public static ReconfigureIP Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// The adapters that get their addresses by DHCP, asked of ifmng.exe once.
		/// </summary>
		public static DhcpInterfaces Dhcp
		{
			get
			{
				if (dhcp == null)
					dhcp = new DhcpInterfaces();
				return dhcp;
			}
		}

		public PSAMySQLDatabase Db
		{
			get { return db; }
		}

		public IPAddressMapping Mapping
		{
			get { return mapping; }
		}

		/// <summary>
		/// Every address of this machine's adapters, with its adapter's name and prefix length.
		/// </summary>
		public static List<InterfaceIPAddress> GatherAddresses()
		{
			List<InterfaceIPAddress> addresses = new List<InterfaceIPAddress>();
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
					addresses.Add(new InterfaceIPAddress(adapter.Name, ip.Address, new IPMask(PrefixLength(ip)), true));
			return addresses;
		}

		private static int PrefixLength(UnicastIPAddressInformation ip)
		{
			if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
				return IPMask.Parse(ip.IPv4Mask.ToString()).Length;
			if (Environment.OSVersion.Platform != PlatformID.Unix)
				return ip.PrefixLength;
			// Mono lacks PrefixLength; Linux lists each IPv6 address (hex) with its prefix length
			// (hex, third field) in /proc/net/if_inet6.
			string hex = BitConverter.ToString(ip.Address.GetAddressBytes()).Replace("-", "").ToLower();
			foreach (string line in File.ReadAllLines("/proc/net/if_inet6"))
				if (line.StartsWith(hex))
					return Convert.ToInt32(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[2], 16);
			return 128;
		}

		public ReconfigureIP()
		{
			instance = this;
			db = new PSAMySQLDatabase();
			this.Text = "Change IP Addresses";
			this.ClientSize = new System.Drawing.Size(600, 320);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

			list.SetBounds(12, 12, 576, 220);
			list.View = View.Details;
			list.CheckBoxes = true;
			list.FullRowSelect = true;
			list.MultiSelect = false;
			list.HideSelection = false;
			foreach (string column in new string[] { "IP address", "Mask", "Interface", "Domains", "Mapped to" })
				list.Columns.Add(column, column == "Mapped to" ? 176 : column == "IP address" ? 120 : 80);
			list.ColumnClick += onColumnClick;
			list.ItemChecked += delegate(object sender, ItemCheckedEventArgs e) { ((IPAddressMap)e.Item.Tag).Checked = e.Item.Checked; };
			list.SelectedIndexChanged += onSelect;
			this.Controls.Add(list);

			AddLabel("New IP address:", 12, 96);
			address.SetBounds(110, 244, 140, 20);
			AddLabel("Mask:", 258, 40);
			mask.SetBounds(298, 244, 100, 20);
			AddLabel("Interface:", 406, 60);
			adapter.SetBounds(466, 244, 122, 20);
			adapter.DropDownStyle = ComboBoxStyle.DropDownList;
			this.Controls.AddRange(new Control[] { address, mask, adapter });
			AddButton("Map", 352, delegate { Run(MapSelected); });
			AddButton("Apply", 432, delegate { Run(Apply); });
			AddButton("Close", 512, delegate { Close(); });

			foreach (InterfaceIPAddress ip in GatherAddresses())
				if (!adapter.Items.Contains(ip.Name))
					adapter.Items.Add(ip.Name);
			Reload();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				db.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Reads the panel's addresses anew and marks those that this machine has.
		/// </summary>
		public void Reload()
		{
			mapping.Create();
			foreach (InterfaceIPAddress ip in GatherAddresses())
				mapping.SetOldIPExist(ip);
			Fill();
		}

		/// <summary>
		/// Changes the checked, mapped addresses; when a step fails, the steps done are rolled back
		/// in the order they were done (the database before the zones rebuilt from it) and the
		/// failure is thrown on.
		/// </summary>
		public void Apply()
		{
			List<IReconfigureIPTransactionEntry> done = new List<IReconfigureIPTransactionEntry>();
			try
			{
				Commit(done, new NetworkAdaptersReconfigure(mapping));
				Commit(done, new DBReconfigure(db, mapping));
				foreach (IPAddressMap map in mapping)
				{
					if (!map.Checked || !map.Mapped)
						continue;
					// The database holds the new address now: its zones are found by it.
					map.UpdateDomainsList();
					foreach (DomainInfo domain in map.DomainsList)
						Commit(done, new DNSReconfigure(domain.Name));
					Commit(done, new WWWSiteReconfigure(map));
					Commit(done, new FtpSiteReconfigure(map));
					Commit(done, new MailSiteReconfigure(map));
					Reconfigurator.AddToLog("IP address " + map.Old.FullAddress + " " + map.Old.Name + " changed to " + map.MapTo, EventLogEntryType.Information);
				}
			}
			catch (Exception e)
			{
				Reconfigurator.AddToLog("Changing IP addresses failed, rolling back: " + e.Message, EventLogEntryType.Error);
				foreach (IReconfigureIPTransactionEntry entry in done)
				{
					try
					{
						entry.Rollback();
					}
					catch (Exception rollbackError)
					{
						Reconfigurator.AddToLog("Rollback failed: " + rollbackError.Message, EventLogEntryType.Error);
					}
				}
				try
				{
					Reload();
				}
				catch (Exception reloadError)
				{
					Reconfigurator.AddToLog("Reload failed: " + reloadError.Message, EventLogEntryType.Error);
				}
				throw;
			}
			Reload();
		}

		private static void Commit(List<IReconfigureIPTransactionEntry> done, IReconfigureIPTransactionEntry entry)
		{
			entry.Commit();
			done.Add(entry);
		}

		private void Fill()
		{
			list.Items.Clear();
			foreach (IPAddressMap map in mapping)
			{
				ListViewItem item = new ListViewItem(new string[] { map.Old.Address.ToString(), map.Old.MaskString, map.Old.Name, map.DomainsList.Count.ToString(), map.Mapped ? map.MapTo : "" });
				item.Tag = map;
				item.Checked = map.Checked;
				list.Items.Add(item);
			}
		}

		private void onSelect(object sender, EventArgs e)
		{
			if (list.SelectedItems.Count == 0)
				return;
			IPAddressMap map = (IPAddressMap)list.SelectedItems[0].Tag;
			address.Text = map.New.Address.ToString();
			mask.Text = map.New.MaskString;
			adapter.SelectedItem = map.New.Name;
		}

		/// <summary>
		/// Maps the selected address to the one entered; it is checked when it differs.
		/// </summary>
		private void MapSelected()
		{
			if (list.SelectedItems.Count == 0)
				return;
			IPAddressMap map = (IPAddressMap)list.SelectedItems[0].Tag;
			IPAddress ip = IPAddress.Parse(address.Text.Trim());
			string name = (string)adapter.SelectedItem;
			bool exists = GatherAddresses().Exists(a => a.Name == name && a.Address.Equals(ip));
			map.New = new InterfaceIPAddress(name, ip, IPMask.Parse(mask.Text.Trim()), map.Old.ShareCount, map.Old.ShareIp,
				map.Old.Id, map.Old.CertificateId, map.Old.DefaultDomainId, exists);
			map.Checked = map.Mapped;
			Fill();
		}

		private void onColumnClick(object sender, ColumnClickEventArgs e)
		{
			IComparer[] comparers = ascending
				? new IComparer[] { new IPAddressAscendingComparer(), new MaskAscendingComparer(), new NameAscendingComparer() }
				: new IComparer[] { new IPAddressDescendingComparer(), new MaskDescendingComparer(), new NameDescendingComparer() };
			if (e.Column >= comparers.Length)
				return;
			mapping.Sort(comparers[e.Column]);
			ascending = !ascending;
			Fill();
		}

		private void Run(MethodInvoker action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				ErrorDialog.Show(e.Message, "Error");
			}
		}

		private void AddLabel(string text, int x, int width)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(x, 247, width, 20);
			this.Controls.Add(label);
		}

		private void AddButton(string text, int x, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(x, 280, 76, 28);
			button.Click += click;
			this.Controls.Add(button);
		}
	}
}
