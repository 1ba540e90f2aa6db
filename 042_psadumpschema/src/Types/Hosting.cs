using System.Collections.Generic;

namespace psadumpschema.Types
{
	#region >> Forwarding and service settings <<

	/// <summary>
	/// Standard or frame forwarding of a domain to an URL.
	/// </summary>
	public class Forwarding
	{
		public class Properties
		{
			[PSAXmlElement]
			public List<Ip> ip;
		}

		[PSAXml]
		public string url;

		[PSAXml( "http-code" )]
		public string httpcode;

		[PSAXmlElement]
		public Properties properties;
	}

	/// <summary>
	/// IPs and status of a domain's service (e.g. its mailing lists).
	/// </summary>
	public class DomainServiceProperties
	{
		[PSAXmlElement]
		public List<Ip> ip;

		[PSAXmlElement]
		public Status status;
	}

	/// <summary>
	/// Requests from one address that the web server refuses: too many at once or too many in a
	/// time.
	/// </summary>
	public class DynamicIpSecurity
	{
		[PSAXml( "deny-by-concurrent-requests" )]
		public CBoolean DenyByConcurrentRequests;

		[PSAXml( "max-concurrent-requests" )]
		public uint MaxConcurrentRequests;

		[PSAXml( "deny-by-request-rate" )]
		public CBoolean DenyByRequestRate;

		[PSAXml( "max-requests" )]
		public uint MaxRequests;

		[PSAXml( "request-interval" )]
		public uint RequestInterval;
	}

	#endregion
}
