using System;
using System.Reflection;

namespace psadumpschema
{
	#region >> DumpObject <<

	/// <summary>
	/// Base for enum-like values stored as strings, optionally translated by a map attribute.
	/// </summary>
	public class DumpObject
	{
		/// <summary>
		/// Base field for implementing standard methods of enum-like types
		/// </summary>
		private string m_value;


		/// <summary>
		/// Standard method for getting mapped value
		/// </summary>
		protected virtual string getStrVal()
		{
			// Maps the stored value back through the type's first map attribute, if any.
			string result = m_value;
			object[] attrs = GetType().GetCustomAttributes( typeof( PSAXmlMapAttribute ), false );
			if ( attrs.Length > 0 )
			{
				result = ( ( PSAXmlMapAttribute )attrs[0] ).GetOriginalValue( result );
			}
			if ( result != null )
				return result;

			// Returns empty, never null, so callers can parse or print it directly.
			return string.Empty;
		}

		/// <summary>
		/// Standard method for setting mapped value
		/// </summary>
		protected virtual void setStrVal( string value )
		{
			// Stores the mapped form so ToString gives the value as written to XML.
			object[] attrs = GetType().GetCustomAttributes( typeof( PSAXmlMapAttribute ), false );
			if ( attrs.Length > 0 )
			{
				m_value = ( ( PSAXmlMapAttribute )attrs[0] ).GetStrMappedValue( value );
			}
			else
				m_value = value;
		}


		/// <summary>
		/// Implementation of ToString() method
		/// </summary>
		public override string ToString()
		{
			// The raw stored value, before any reverse mapping; empty when unset.
			if ( m_value != null )
				return m_value;

			return string.Empty;
		}

		/// <summary>
		/// Wrapper for parsing internal enum-like value
		/// </summary>
		protected static object ParseEnum( Type enumType, Type entityType, string Value, bool useMap )
		{
			// Case-insensitive parse; throws on empty or unknown text, even after mapping.
			if ( useMap )
			{
				object[] attrs = entityType.GetCustomAttributes( typeof( PSAXmlMapAttribute ), false );
				if ( attrs.Length > 0 )
				{
					Value = ( ( PSAXmlMapAttribute )attrs[0] ).GetOriginalValue( Value );
				}
			}

			return Enum.Parse( enumType, Value, true );
		}
	}

	#endregion
}
