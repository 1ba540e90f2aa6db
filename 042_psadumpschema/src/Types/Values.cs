using System;
using System.Globalization;
using System.Net;

namespace psadumpschema.Types
{
	#region >> Value types <<

	// Each keeps the text written to the XML as its DumpObject value, so ToString gives that text.

	/// <summary>
	/// A flag written as "true" or "false".
	/// </summary>
	public sealed class CBoolean : DumpObject
	{
		public CBoolean( bool value )
		{ this.Value = value; }

		/// <summary>
		/// Any number but 0 is true.
		/// </summary>
		public CBoolean( int value )
			: this( value != 0 ) { }

		public CBoolean( string value )
			: this( value, false ) { }

		/// <summary>
		/// Reads "true", "1", "on", "yes" and "false", "0", "off", "no" in any case; any other
		/// text (null or empty too) gives defaultValue.
		/// </summary>
		public CBoolean( string value, bool defaultValue )
		{
			switch ( ( value ?? string.Empty ).Trim().ToLowerInvariant() )
			{
				case "true": case "1": case "on": case "yes":
					this.Value = true;
					break;
				case "false": case "0": case "off": case "no":
					this.Value = false;
					break;
				default:
					this.Value = defaultValue;
					break;
			}
		}

		public bool Value
		{
			get { return getStrVal() == "true"; }
			set { setStrVal( value ? "true" : "false" ); }
		}

		public static implicit operator CBoolean( bool value )
		{
			return new CBoolean( value );
		}

		public static CBoolean operator !( CBoolean value )
		{
			return new CBoolean( !value.Value );
		}
	}

	public sealed class CLong : DumpObject
	{
		public CLong( long value )
		{ this.Value = value; }

		public long Value
		{
			get { return long.Parse( getStrVal(), CultureInfo.InvariantCulture ); }
			set { setStrVal( value.ToString( CultureInfo.InvariantCulture ) ); }
		}
	}

	public sealed class CInt : DumpObject
	{
		public CInt( int value )
		{ this.Value = value; }

		public int Value
		{
			get { return int.Parse( getStrVal(), CultureInfo.InvariantCulture ); }
			set { setStrVal( value.ToString( CultureInfo.InvariantCulture ) ); }
		}
	}

	/// <summary>
	/// A date written as yyyy-MM-dd.
	/// </summary>
	public sealed class CDate : DumpObject
	{
		private const string Format = "yyyy-MM-dd";

		public CDate( DateTime value )
		{ this.Value = value; }

		public DateTime Value
		{
			get { return DateTime.ParseExact( getStrVal(), Format, CultureInfo.InvariantCulture ); }
			set { setStrVal( value.ToString( Format, CultureInfo.InvariantCulture ) ); }
		}

		/// <summary>
		/// Dates of the smb_* tables: seconds since 1970 (UTC), or a date text such as
		/// "2020-01-31 12:00:00".
		/// </summary>
		public static DateTime DateTimeFromSmbString( string value )
		{
			long seconds;
			if ( long.TryParse( value, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds ) )
				return new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ).AddSeconds( seconds ).ToLocalTime();

			return DateTime.Parse( value, CultureInfo.InvariantCulture );
		}
	}

	public sealed class CEmail : DumpObject
	{
		public CEmail( string value )
		{ setStrVal( value ); }
	}

	public sealed class CIpAddress : DumpObject
	{
		public CIpAddress( string value )
		{ setStrVal( value ); }

		public CIpAddress( IPAddress value )
		{ setStrVal( value.ToString() ); }
	}

	/// <summary>
	/// Id of an application's entry in the APS registry.
	/// </summary>
	public sealed class ApsRegistryId : DumpObject
	{
		public ApsRegistryId( string value )
		{ this.Value = value; }

		public string Value
		{
			get { return getStrVal(); }
			set { setStrVal( value ); }
		}
	}

	/// <summary>
	/// Type of a PHP handler, as the panel's handler list names it.
	/// </summary>
	public sealed class PhpHandlerTypeEntity : DumpObject
	{
		public PhpHandlerTypeEntity( string value )
		{ setStrVal( value ); }
	}

	#endregion
}
