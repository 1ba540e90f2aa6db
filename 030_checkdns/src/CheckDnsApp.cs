/*
 * Checks a hosted domain's DNS records against a chosen name server. run takes a domain name and a
 * server address, wraps the domain in a PsaDomain, and then runs the A, MX and www checks in turn.
 * PsaDomain looks up the domain's id and web IP addresses in the panel's MySQL tables on first
 * use. getRecords sends an uncached query straight to that server and turns any DnsException into
 * an ApplicationException with a readable message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using psaobsolete;
using psacommon;
using psadnslib;

namespace checkdns
{
	partial class CheckDnsApp
	{
		/// <summary>
		/// Holds a domain name; Id and IpAddresses are computed on first read and kept in their
		/// fields for later reads.
		/// </summary>
		public class PsaDomain
		{
			private string name;
        	private string id;
			private List<IPAddress> ipAddresses;

			private PsaDomain(){}

			public PsaDomain(string name)
			{
				this.name = name;
			}

			public string Id
			{
				get
				{
					// A null id means not looked up yet; if neither table matches, id stays null
					// and every later read queries again.
					if( id != null)
						return id;

					using(PSAMySQLDatabase db = new PSAMySQLDatabase())
					{
						string	q = String.Format("SELECT id FROM domains WHERE name = '{0}'", db.escape(name));
						PSAMySQLRecordSet rs = db.query(q);
						if( rs.next() )
						{
							id = rs[0];
						}
						else
						{
							// If no domain has this name, it is tried as an alias, so an alias
							// resolves to the dom_id of the domain it belongs to.
							q = String.Format("SELECT dom_id FROM domain_aliases WHERE name ='{0}'", db.escape(name));
							rs = db.query(q);
							if( rs.next() )
							{
								id = rs[0];
							}
						}
					}
					return id;
				}
			}

			public string Name
			{
				get
				{
					return name;
				}
			}

			public List<IPAddress> IpAddresses
			{
				get
				{
					if( ipAddresses != null )
						return ipAddresses;

					// The list is cached before any query, so even an empty result is kept and
					// never fetched again.
					ipAddresses = new List<IPAddress>();
					using(PSAMySQLDatabase db = new PSAMySQLDatabase())
					{
						string q = String.Format("SELECT id, name, htype FROM domains WHERE id = '{0}'", db.escape(Id));
						PSAMySQLRecordSet rs = db.query(q);
						while(rs.next())
						{
							if( rs[0] == null )
								continue;

							string domainId = rs[0];

							if( rs.isNull(2) )
							{
								Log.Write(LogType.WARNING, String.Format("domain {0} was found but htype in table domains is null", domainId));
								continue;
							}

							string htype = rs[2];
							StringCollection ipAddressIds = new StringCollection();
							// Only an htype other than "none" goes on to collect the IP address
							// ids of the domain's web service; "none" is logged and the row is
							// skipped.
							if( htype != "none" )
							{
								q = String.Format(
									"SELECT ipac.ipAddressId FROM IpAddressesCollections ipac "+
									"JOIN IpCollections ipc ON (ipc.id = ipac.ipCollectionId) "+
									"JOIN domainservices ds ON (ipc.id = ds.ipCollectionId) "+
									"WHERE ds.type = 'web' AND ds.dom_id = '{0}'",
									db.escape(domainId));
							
								PSAMySQLRecordSet rs2 = db.query(q);
								while(rs2.next())
								{
									ipAddressIds.Add( rs2[0] ); 
								}

								if( ipAddressIds.Count == 0 )
								{
									Log.Write(LogType.WARNING, String.Format("domain {0} was found but web service is null", domainId));
									continue;
								}
							}
							else
							{
								Log.Write(LogType.WARNING, String.Format("domain {0} was found but htype in table domains wrong({1})", domainId, htype));
								continue;
							}

							foreach(string ipId in ipAddressIds)
							{
								q = String.Format("SELECT ip_address FROM ip_addresses WHERE id = '{0}'", db.escape(ipId));
								PSAMySQLRecordSet rs3 = db.query(q);
								
								// An id with no matching ip_addresses row is logged and skipped,
								// and the remaining ids are still resolved.
								if( !rs3.next() )
								{
									Log.Write(LogType.WARNING, String.Format("ipAddressId({0}) for domain {1} was found but can't find the appropriate record in table ip_addresses", ipId, domainId));
									continue;
								}

								ipAddresses.Add(IPAddress.Parse(rs3[0]));
							}

							// The search stops at the first domain row that yields at least one
							// address.
							if( ipAddresses.Count > 0 )
								break;
						}
					}
					return ipAddresses;
				}
			}

			private bool hasWwwPrefix()
			{
				using(PSAMySQLDatabase db = new PSAMySQLDatabase())
				{
					string q = String.Format("SELECT r.host FROM dns_recs r, domains d WHERE d.dom_id = '{0}' AND r.dns_zone_id = d.dns_zone_id", db.escape(Id));
					PSAMySQLRecordSet rs = db.query(q);
					while( rs.next() )
					{
						string host = rs[0];
						if( host.StartsWith("www.") )
							return true;
					}
				}
				return false;
			}
		}
		
		private PsaDomain domain;
		private string nameServer;

		private void usage()
		{
			Log.Write(LogType.VERBOSE, "\t\n");
		}

		/// <summary>
		/// Queries only nameServer, with the cache bypassed and the name taken as fully qualified,
		/// and returns the raw records.
		/// </summary>
		private DnsWrapperCollection getRecords(string domainName, DnsRecordType recordType)
		{
			DnsRequest dqRequest = new DnsRequest(domainName, recordType);
			dqRequest.TreatAsFQDN = true;
			dqRequest.BypassCache = true;
			dqRequest.Servers.Add(nameServer);
			DnsResponse response;
			try
			{
				response	= dqRequest.GetResponse();
			}
			catch(DnsException e)
			{
				ulong	errCode	= e.ErrorCode;
				// A code outside DnsQueryReturnCode is treated as a Win32 error code, and the code
				// reports 1460 as the server not responding.
				if(!Enum.IsDefined(typeof(DnsQueryReturnCode), errCode))
				{
					// See if we got a win32 error code
					if(errCode == 1460)
						throw	new ApplicationException(String.Format("*** Error     : name server {0} does not respond.", nameServer), e);
					else
						throw	new ApplicationException(String.Format(String.Format("*** Error     : code {0}", errCode)), e);
				}

				DnsQueryReturnCode	respCode	= (DnsQueryReturnCode)errCode;
				// A nonexistent name is reported as a warning using the inner exception's text;
				// other DNS codes are reported as errors by their names.
				if(respCode == DnsQueryReturnCode.NonExistentName)
					throw	new ApplicationException(String.Format("*** Warning   : " + e.InnerException.ToString()), e);
				else
					throw	new ApplicationException(String.Format(String.Format("*** Error     : {0}", respCode.ToString("g"))),	e);
			}

			return	response.RawRecords;
		}

		private void checkARecords()
		{
			checkARecords("");
		}

		private	void checkWwwRecords()
		{
			checkARecords("www");
		}

		public void run(string[] args)
		{
			// Expects exactly two arguments, the domain name then the name server; any other count
			// only logs usage.
			if(args.Length != 2)
			{
				usage();
				return;
			}

			domain = new PsaDomain(args[0]);
			nameServer = args[1];

			// Reading domain.Id here runs the database lookup before any DNS query.
			Log.Write(LogType.NOTICE, String.Format("Domain={0}, NameServer={1}, DomainId={2}", domain.Name, nameServer, domain.Id));

			checkARecords();
			checkMXRecords();
			// Does the same as checkWwwRecords.
			checkARecords("www");
		}

		[STAThread]
		static int Main(string[] args)
		{
			Log.OutToConsole = true;

			CheckDnsApp app = new CheckDnsApp();
			try
			{
				app.run(args);
			}
			catch(Exception e)
			{
				// Any exception from run is logged and gives exit code -1; a normal return gives
				// 0.
				Log.Write(LogType.ERROR, e);
				return -1;
			}
			return 0;
		}
	}
}
