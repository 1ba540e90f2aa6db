/*
 * Describes an APS bundle filter: a black or white list type plus a list of name/value items.
 */
using System;
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> APS bundle tags <<

	public sealed class ApsBundle
	{
		[PSAXmlElement( "filter" )]
		public ApsBundleFilter filter;
	}

	public sealed class ApsBundleFilter
	{
		#region << Inner classes

		/// <summary>
		/// Stores the filter type as its enum name through the DumpObject string helpers and parses
		/// it back on each read. Enum.Parse is case-sensitive here, so the stored text must match
		/// black or white exactly, as ToString produces.
		/// </summary>
		public sealed class FilterTypeEnry : DumpObject
		{
			public FilterTypeEnry( FilterType value )
			{ this.Value = value; }

			public FilterType Value
			{
				get { return ( FilterType )Enum.Parse( typeof( FilterType ), getStrVal() ); }
				set { setStrVal( value.ToString() ); }
			}
		}

		public enum FilterType : byte
		{
			black = 0,
			white = 1
		}

		#endregion

		[PSAXml]
		public FilterTypeEnry type;

		[PSAXmlElement( "item" )]
		public List<ApsBundleFilterItem> items;
	}

	public sealed class ApsBundleFilterItem
	{
		public ApsBundleFilterItem( string name, string value )
		{
			this.name = name;
			this.value = value;
		}

		[PSAXmlElement]
		public string name;

		[PSAXmlElement]
		public string value;
	}

	#endregion
}
