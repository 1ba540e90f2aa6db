/*
 * Describes a DNS zone: its email, type, serial format, sync flag, status and typed zone
 * parameters. It also holds a list of records, each with a type and source, destination and option
 * strings.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> DNS zone <<

	public class DnsZone
	{
		#region << Properties

		[PSAXml]
		public CEmail email;

		[PSAXml]
		public DnsZoneTypeEntity type;

		[PSAXml( "serial-format" )]
		public DnsZoneSertialFormatEntity serialFormat;

		[PSAXml( "sync-with-parent" )]
		public CBoolean syncWithParent;

		[PSAXml( "external-id" )]
		public string externalId;

		/// <summary>
		/// The tag keeps the camel-case name rnameType, unlike the hyphenated names used elsewhere.
		/// </summary>
		[PSAXml( "rnameType" )]
		public string rnameType;

		[PSAXmlElement]
		public Status status;

		[PSAXmlElement( "dns-zone-param" )]
		public List<DnsZoneParam> dnsZoneParam;

		[PSAXmlElement]
		public List<DnsRec> dnsrec;

		#endregion
	}

	public class DnsZoneParam
	{
		[PSAXml]
		public DnsZoneParamNameEntity name;

		[PSAXml]
		public DnsZoneParamUnitEntity unit;

		/// <summary>
		/// The parameter value is a plain string, with its unit kept in a separate field.
		/// </summary>
		[PSAXml]
		public string value;
	}

	public class DnsRec
	{
		[PSAXml]
		public DnsRecTypeEntity type;

		[PSAXml]
		public string src;

		[PSAXml]
		public string dst;

		[PSAXml]
		public string opt;

		[PSAXml( "external-id" )]
		public string externalId;
	}
	#endregion
}
