/*
 * Rewrites database rows that hold a remapped IP address and can reverse those writes. Commit
 * walks the mapping and, for each entry that is both checked and mapped, does four things. It
 * updates the IP_Addresses row by id. It updates DNS record values and PTR hosts equal to the old
 * address. Then it updates hosts that contain the dashed form of the address. Rollback runs the
 * same statements with old and new swapped. Escape is applied to adapter names and to the dashed
 * host strings before they are concatenated into SQL.
 */
using System;
using System.Net;
using psaobsolete;
using PSA;
using System.Net.Sockets;

namespace reconfigurator
{
	class DBReconfigure : IReconfigureIPTransactionEntry
	{
		PSAMySQLDatabase db;
		IPAddressMapping mapping;
		
		public DBReconfigure(PSAMySQLDatabase mydb, IPAddressMapping mapping)
		{
			db = mydb;
			this.mapping = mapping;
		}

		/// <summary>
		/// Backslashes are doubled before quotes are prefixed, so the backslash added before a
		/// quote is not doubled again; for example O'Neil becomes O\'Neil. A null input is returned
		/// as null.
		/// </summary>
		static string Escape(string value)
		{
			if (value == null)
			{
				return value;
			}
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		void UpdateSitePreview(IPAddress oldIp, IPAddress newIp)
		{
			string escapedOldIp;
			string escapedNewIp;
			if (oldIp.AddressFamily == AddressFamily.InterNetwork)
			{
				escapedOldIp = "*." + oldIp.ToString().Replace('.', '-') + ".";
				escapedNewIp = "*." + newIp.ToString().Replace('.', '-') + ".";
			}
			else
			{
				escapedOldIp = "*." + oldIp.ToString().Replace(':', '-') + ".";
				escapedNewIp = "*." + newIp.ToString().Replace(':', '-') + ".";
			}
			// Selects rows whose host begins with the dashed pattern.
			PSAMySQLRecordSet rs = db.query("SELECT host, displayHost, id FROM dns_recs WHERE host LIKE '" + Escape(escapedOldIp) + "%'");
			while (rs.next())
			{
				// Each matching row has the old pattern replaced by the new one in both host and
				// displayHost, and is written back by id.
				db.execute("UPDATE dns_recs SET host = '" + Escape(((String)rs[0]).Replace(escapedOldIp, escapedNewIp)) + 
					"', displayHost = '" + Escape(((String)rs[1]).Replace(escapedOldIp, escapedNewIp)) + 
					"' WHERE id = " + rs[2]);
			}
		}

		#region IReconfigureIPTransactionEntry Members

		public void Commit()
		{
			foreach (IPAddressMap a in mapping)
			{
				if (a.Checked && a.Mapped)
				{		                    
					db.execute("UPDATE IP_Addresses SET ip_address = '" + 
						a.New.Address.ToString() + "', mask = '" +
						a.New.Mask.ToString() + "', iface = '" + 
						Escape(a.New.Name) + "' WHERE id = " +
						a.Old.Id);
					db.execute("UPDATE dns_recs SET val = '" + a.New.Address.ToString() + "', displayVal = '" + a.New.Address.ToString() + "' WHERE val = '"+ a.Old.Address.ToString() +"'");
					db.execute("UPDATE dns_recs SET host = '"+ a.New.Address.ToString() + "', displayHost = '" + a.New.Address.ToString() + "' WHERE host = '"+ a.Old.Address.ToString() + "' AND type='PTR'");
					UpdateSitePreview(a.Old.Address, a.New.Address);
				}
			}
		}

		public void Rollback()
		{
			foreach (IPAddressMap a in mapping)
			{
				if (a.Checked && a.Mapped)
				{
					db.execute("UPDATE IP_Addresses SET ip_address = '" + 
						a.Old.Address.ToString() + "', mask = '" +
						a.Old.Mask.ToString() + "', iface = '" + 
						Escape(a.Old.Name) + "' WHERE id = " +
						a.Old.Id);
					db.execute("UPDATE dns_recs SET val = '" + a.Old.Address.ToString() + "', displayVal = '" + a.Old.Address.ToString() + "' WHERE val = '"+ a.New.Address.ToString() +"'");
					db.execute("UPDATE dns_recs SET host = '"+ a.Old.Address.ToString() + "', displayHost = '" + a.Old.Address.ToString() + "' WHERE host = '"+ a.New.Address.ToString() + "' AND type='PTR'");
					UpdateSitePreview(a.New.Address, a.Old.Address);
				}
			}
		}
		#endregion
	}
}
