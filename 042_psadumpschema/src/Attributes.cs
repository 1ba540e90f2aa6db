using System;

namespace psadumpschema
{
	#region >> XML mapping attributes <<

	// The dump's serializer reads these from the public fields of the schema classes. A name left
	// out means the field's own name as written (e.g. "cid", "pinfo"); a field without any of them
	// is not written.

	/// <summary>
	/// Writes the field as an XML attribute of its owner's element.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class PSAXml : Attribute
	{
		public PSAXml()
		{ }

		public PSAXml( string name )
		{ this.Name = name; }

		public string Name { get; private set; }
	}

	/// <summary>
	/// Writes the field as a child element, one element per item for a list.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class PSAXmlElement : Attribute
	{
		public PSAXmlElement()
		{ }

		public PSAXmlElement( string name )
		{ this.Name = name; }

		public string Name { get; private set; }

		/// <summary>
		/// Name of the field (of this class or a base class) after whose element this one is
		/// written; fields of a derived class otherwise follow all fields of its base.
		/// </summary>
		public string WriteAfter { get; set; }
	}

	/// <summary>
	/// Writes a list as a container element holding one item element per entry.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class PSAXmlContainerElement : Attribute
	{
		public PSAXmlContainerElement( string containerName, string itemName )
			: this( containerName, itemName, false )
		{ }

		public PSAXmlContainerElement( string containerName, string itemName, bool writeEmpty )
		{
			this.ContainerName = containerName;
			this.ItemName = itemName;
			this.WriteEmpty = writeEmpty;
		}

		public string ContainerName { get; private set; }

		public string ItemName { get; private set; }

		/// <summary>
		/// The container is written even for an empty list (not for a null one).
		/// </summary>
		public bool WriteEmpty { get; private set; }
	}

	/// <summary>
	/// Each item is written as its own object (file); the owner's element holds only a
	/// reference element per item, e.g. "client-info".
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class PSAReferenceXmlElement : Attribute
	{
		public PSAReferenceXmlElement( string elementName, string referenceElementName )
		{
			this.ElementName = elementName;
			this.ReferenceElementName = referenceElementName;
		}

		public string ElementName { get; private set; }

		public string ReferenceElementName { get; private set; }
	}

	/// <summary>
	/// Marks an IEmbeddedElement&lt;T&gt; field whose XML comes ready made, e.g. from the
	/// backup_restore_helper's output; Name is the element looked up there and written.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class PSAEmbeddedElement : Attribute
	{
		public PSAEmbeddedElement( string name )
		{ this.Name = name; }

		public string Name { get; private set; }
	}

	/// <summary>
	/// Writes the field as the text of its owner's element.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class PSAXmlText : Attribute
	{
	}

	/// <summary>
	/// The field is written only into dumps for a panel of FromVersion or later.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class SupportedPanelVersion : Attribute
	{
		public string FromVersion { get; set; }
	}

	/// <summary>
	/// Translates an enum-like value between its name in the code and its text in the XML; given
	/// as pairs (name, text, name, text, ...). A value not listed is the same in both.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class )]
	public sealed class PSAXmlMapAttribute : Attribute
	{
		private readonly string[] m_pairs;

		public PSAXmlMapAttribute( params string[] originalAndMapped )
		{ m_pairs = originalAndMapped; }

		public string GetStrMappedValue( string value )
		{
			for ( int i = 0; i + 1 < m_pairs.Length; i += 2 )
				if ( m_pairs[i] == value )
					return m_pairs[i + 1];
			return value;
		}

		public string GetOriginalValue( string value )
		{
			for ( int i = 0; i + 1 < m_pairs.Length; i += 2 )
				if ( string.Equals( m_pairs[i + 1], value, StringComparison.OrdinalIgnoreCase ) )
					return m_pairs[i];
			return value;
		}
	}

	#endregion
}

// Imported by Domain.cs, Anonftp.cs and CP.cs; nothing in it is used yet.
namespace psadumpschema.ArchiveWriter
{
}
