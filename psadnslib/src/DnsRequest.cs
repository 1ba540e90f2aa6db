using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace psadnslib
{
	/// <summary>
	/// The record types that can be asked for; the values are the types' numbers in DNS.
	/// </summary>
	public enum DnsRecordType
	{
		A = 1,
		MX = 15,
	}

	/// <summary>
	/// One query of a name for one record type, sent to the name servers in Servers (IP addresses,
	/// port 53), or to the machine's own when Servers is empty.
	/// </summary>
	public class DnsRequest
	{
		private string name;
		private DnsRecordType recordType;
		private bool treatAsFQDN;
		private bool bypassCache;
		private List<string> servers = new List<string>();

		public DnsRequest(string name, DnsRecordType recordType)
		{
			this.name = name;
			this.recordType = recordType;
		}

		/// <summary>
		/// The name is taken as complete: it is sent with its final dot, no search suffix added.
		/// </summary>
		public bool TreatAsFQDN
		{
			get { return treatAsFQDN; }
			set { treatAsFQDN = value; }
		}

		/// <summary>
		/// The answer comes from the name server, not from answers kept earlier.
		/// </summary>
		public bool BypassCache
		{
			get { return bypassCache; }
			set { bypassCache = value; }
		}

		public List<string> Servers
		{
			get { return servers; }
		}

		/// <summary>
		/// Sends the query. A name server's error answer throws a DnsException whose ErrorCode is
		/// 9000 plus the answer's code (DnsQueryReturnCode); no answer at all throws one with 1460,
		/// the time-out code. An answer without records of the type gives an empty response.
		/// </summary>
		public DnsResponse GetResponse()
		{
			LookupClientOptions options = servers.Count > 0
				? new LookupClientOptions(servers.ConvertAll(IPAddress.Parse).ToArray())
				: new LookupClientOptions();
			options.UseCache = !bypassCache;
			options.ThrowDnsErrors = false;
			options.Timeout = TimeSpan.FromSeconds(2);
			options.Retries = 1;
			string query = treatAsFQDN && !name.EndsWith(".") ? name + "." : name;

			IDnsQueryResponse answer;
			try
			{
				answer = new LookupClient(options).Query(query, (QueryType)recordType);
			}
			catch(DnsResponseException e)
			{
				throw new DnsException(String.Format("No answer to {0} {1}: {2}", name, recordType, e.Message), 1460, e);
			}
			if(answer.HasError)
			{
				ulong code = 9000 + (ulong)answer.Header.ResponseCode;
				throw new DnsException(String.Format("{0} {1} at {2}: {3}", name, recordType, answer.NameServer, answer.ErrorMessage),
					code, new Win32Exception((int)code, name + ": " + answer.ErrorMessage));
			}
			return new DnsResponse(answer.Answers);
		}
	}

	/// <summary>
	/// The answer records of a query.
	/// </summary>
	public class DnsResponse
	{
		private DnsWrapperCollection rawRecords = new DnsWrapperCollection();

		internal DnsResponse(IEnumerable<DnsResourceRecord> answers)
		{
			foreach(DnsResourceRecord record in answers)
			{
				object data = record.ToString();
				if(record is ARecord)
					data = ((ARecord)record).Address;
				else if(record is MxRecord)
					data = new MXRecord(((MxRecord)record).Exchange.Value.TrimEnd('.'), ((MxRecord)record).Preference);
				rawRecords.Add(new DnsWrapper(record.DomainName.Value.TrimEnd('.'), (DnsRecordType)record.RecordType, data));
			}
		}

		public DnsWrapperCollection RawRecords
		{
			get { return rawRecords; }
		}
	}

	public class DnsWrapperCollection : List<DnsWrapper>
	{
	}

	/// <summary>
	/// One answer record: its name, its type, and its data: an IPAddress for A, an MXRecord for
	/// MX, the record's text for other types (such as a CNAME met on the way).
	/// </summary>
	public class DnsWrapper
	{
		private string name;
		private DnsRecordType recordType;
		private object recordData;

		public DnsWrapper(string name, DnsRecordType recordType, object recordData)
		{
			this.name = name;
			this.recordType = recordType;
			this.recordData = recordData;
		}

		public string Name
		{
			get { return name; }
		}

		public DnsRecordType RecordType
		{
			get { return recordType; }
		}

		public object RecordData
		{
			get { return recordData; }
		}
	}

	public class MXRecord
	{
		private string exchange;
		private ushort preference;

		public MXRecord(string exchange, ushort preference)
		{
			this.exchange = exchange;
			this.preference = preference;
		}

		public string Exchange
		{
			get { return exchange; }
		}

		public ushort Preference
		{
			get { return preference; }
		}
	}
}
