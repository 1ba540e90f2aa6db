using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Root element <<

	/// <summary>
	/// The whole dump: what made it, the server info, and the dumped objects. Resellers, clients
	/// and domains are written to their own files and referenced from here.
	/// </summary>
	public class MigrationDump : IDomainOwner
	{
		[PSAXml( "agent-name" )]
		public string AgentName;

		[PSAXml( "dump-version" )]
		public string DumpVersion;

		[PSAXml( "dump-original-version" )]
		public string DumpOriginalVersion;

		[PSAXml( "dump-format" )]
		public string DumpFormat;

		[PSAXml( "content-included" )]
		public CBoolean contentIncluded;

		[PSAXmlElement( "dump-info" )]
		public DumpInfo DumpInfo;

		[PSAXmlElement]
		public Admin admin;

		[PSAReferenceXmlElement( "reseller", "reseller-info" )]
		public List<Reseller> reseller;

		[PSAReferenceXmlElement( "client", "client-info" )]
		public List<Client> client;

		[PSAReferenceXmlElement( "domain", "domain-info" )]
		public List<Domain> domain;

		[PSAXmlElement]
		public Server server;
	}

	#endregion
}
