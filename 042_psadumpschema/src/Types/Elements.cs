using System.Xml;

namespace psadumpschema.Types
{
	#region >> Base elements <<

	/// <summary>
	/// An element whose value is its text; derived classes add the attributes.
	/// </summary>
	public class TextTypeEntity
	{
		public TextTypeEntity( string Value )
		{ this.Value = Value; }

		[PSAXmlText]
		public string Value;
	}

	/// <summary>
	/// An element with no content: its presence is the value.
	/// </summary>
	public class EmptyTypeEntity
	{
	}

	/// <summary>
	/// Text with an optional encoding attribute, e.g. encoding="base64".
	/// </summary>
	public class EncodingElementEntity : TextTypeEntity
	{
		public EncodingElementEntity( string Value )
			: base( Value ) { }

		[PSAXml]
		public EncodingEntity encoding;
	}

	/// <summary>
	/// A named parameter: the name and the encoding are attributes, the value is the text.
	/// </summary>
	public class NameValueElement : TextTypeEntity
	{
		public NameValueElement( string name, string value )
			: this( name, value, null ) { }

		public NameValueElement( string name, string value, Encoding? encoding )
			: base( value )
		{
			this.name = name;
			if ( encoding.HasValue )
				this.encoding = new EncodingEntity( encoding.Value );
		}

		[PSAXml]
		public string name;

		[PSAXml]
		public EncodingEntity encoding;
	}

	/// <summary>
	/// A password is the element text; its type says how to read it (plain, encrypted, ...).
	/// </summary>
	public class Password : TextTypeEntity
	{
		public Password( string Value )
			: this( Value, PasswordType.plain ) { }

		public Password( string Value, PasswordType type )
			: base( Value )
		{ this.type = new PasswordTypeEntity( type ); }

		[PSAXml]
		public PasswordTypeEntity type;

		[PSAXml]
		public EncodingEntity encoding;
	}

	#endregion

	#region >> Embedded elements <<

	/// <summary>
	/// A field value whose XML is made elsewhere (see PSAEmbeddedElement); T names what it holds.
	/// </summary>
	public interface IEmbeddedElement<T>
	{
	}

	/// <summary>
	/// Ready-made XML, written as it is.
	/// </summary>
	public sealed class EmbeddedXml<T> : IEmbeddedElement<T>
	{
		public EmbeddedXml( XmlElement element )
		{ this.Xml = element.OuterXml; }

		public EmbeddedXml( string xml )
		{ this.Xml = xml; }

		public string Xml { get; private set; }
	}

	/// <summary>
	/// A schema object written in place of ready-made XML; null writes an empty element.
	/// </summary>
	public sealed class EmbeddedValue<T> : IEmbeddedElement<T>
	{
		public EmbeddedValue( T value )
		{ this.Value = value; }

		public T Value { get; private set; }
	}

	#endregion
}
