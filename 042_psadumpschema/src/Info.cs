/*
 * DumpInfo is the root description of a dump: its text, OS, host and control panel descriptions,
 * server id, dump markers and related dumps. The classes below hold the OS type and version, the
 * NetBIOS name, the control panel type and versions, directory paths and an embedded list of
 * services with availability flags.
 */
using System;
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region > Root element <

	public class DumpInfo : ICloneable
	{
		[PSAXmlElement]
		public string description;

		#region OS/DB/Service descriptions
		[PSAXmlElement( "os-description" )]
		public OsDescription OsDescription;

		[PSAXmlElement( "host-description" )]
		public HostDescription HostDescription;

		[PSAXmlElement( "cp-description" )]
		public CpDescription CpDescription;
		#endregion

		[PSAXmlElement( "server-id" )]
		public string serverId;

		[PSAXmlElement( "dump-marker" )]
		public List<string> DumpMarker;

		[PSAXmlContainerElement( "related-dumps", "related-dump" )]
		public List<RelatedDump> RelatedDumps;

		public object Clone()
		{
			// MemberwiseClone makes a shallow copy, so the clone shares the DumpMarker and
			// RelatedDumps lists and the description objects with the original.
			return this.MemberwiseClone();
		}
	}

	#region > Description elements <

	public class OsDescription
	{
		[PSAXml]
		public OsDescriptionEntity type;

		[PSAXml]
		public string version;
	}

	public class HostDescription
	{
		[PSAXml( "netbios-name" )]
		public string NetbiosName;
	}

	public class CpDescription
	{
		[PSAXml]
		public string type;

		[PSAXml( "db-version" )]
		public string DbVersion;

		[PSAXml]
		public string version;

		[PSAXmlElement( "directories" )]
		public Directories Directories;

		[PSAEmbeddedElement( "services" )]
		public IEmbeddedElement<List<Service>> services;
	}

	public class Directories
	{
		[PSAXml]
		public string vhosts;

		/// <summary>
		/// These names use underscores (product_data, product_root), not hyphens.
		/// </summary>
		[PSAXml( "product_data" )]
		public string ProductData;

		[PSAXml( "product_root" )]
		public string ProductRoot;
	}

	public class RelatedDump : TextTypeEntity
	{
		public RelatedDump( string Value )
			: base( Value ) { }
	}

	public class Service
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public CBoolean available;
	}

	#endregion

	#endregion
}
