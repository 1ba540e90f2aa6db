// Stand-in for IIS's Microsoft.Web.Administration (configuration elements), which this machine
// lacks: an element is an XML element of an applicationHost.config-style file. Values come back
// in the CLR type of the caller's property of the same name (IIS takes it from its schema), on the
// element's class or, for a child reached by name alone, on its parent's: bool, integers (uint as
// long, as IIS gives it), TimeSpan, an enum as its int value (names or comma-separated flags in
// the file); an attribute with no such property is a string. An absent attribute gives the type's
// default ("" for strings; a pool's managedRuntimeVersion gives IIS's "v4.0"); no value is
// inherited from parent levels.
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Microsoft.Web.Administration
{
	public class ConfigurationElement
	{
		internal XmlElement Xml;
		internal Configuration Owner;
		internal Type Parent;

		protected internal ConfigurationElement()
		{
		}

		internal static T Bind<T>(T element, XmlElement xml, Configuration owner) where T : ConfigurationElement
		{
			element.Xml = xml;
			element.Owner = owner;
			return element;
		}

		public object this[string attributeName]
		{
			get { return GetAttributeValue(attributeName); }
			set { SetAttributeValue(attributeName, value); }
		}

		public object GetAttributeValue(string attributeName)
		{
			Type type = AttributeType(attributeName);
			Type valueType = type.IsEnum ? typeof(int) : (type == typeof(uint)) ? typeof(long) : type;
			XmlAttribute attribute = Xml.Attributes[attributeName];
			if (attribute == null)
				return valueType == typeof(string) ? "" : Activator.CreateInstance(valueType);
			string text = attribute.Value;
			if (type.IsEnum)
				return Convert.ToInt32(Enum.Parse(type, text, true));
			if (type == typeof(TimeSpan))
				return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
			return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
		}

		public void SetAttributeValue(string attributeName, object value)
		{
			if (value == null)
			{
				Xml.RemoveAttribute(attributeName);
				return;
			}
			Type type = AttributeType(attributeName);
			if (type.IsEnum && !(value is Enum))
				value = Enum.ToObject(type, value);
			Xml.SetAttribute(attributeName, ToText(value));
		}

		public ConfigurationAttribute GetAttribute(string attributeName)
		{
			return new ConfigurationAttribute(Xml, attributeName);
		}

		public ConfigurationElement GetChildElement(string elementName)
		{
			return GetChildElement(elementName, typeof(ConfigurationElement));
		}

		public ConfigurationElement GetChildElement(string elementName, Type elementType)
		{
			ConfigurationElement child = Bind((ConfigurationElement)Activator.CreateInstance(elementType, true), Owner.Child(Xml, elementName), Owner);
			child.Parent = GetType();
			return child;
		}

		/// <summary>
		/// The element's default collection: its own children.
		/// </summary>
		public ConfigurationElement GetCollection(Type collectionType)
		{
			return Bind((ConfigurationElement)Activator.CreateInstance(collectionType, true), Xml, Owner);
		}

		public ConfigurationElement GetCollection(string collectionName, Type collectionType)
		{
			return GetChildElement(collectionName, collectionType);
		}

		/// <summary>
		/// Metadata (lockItem, lockElements, lockAttributes, …) is kept as attributes of the element;
		/// lockItem is a bool, the others strings; null when not set.
		/// </summary>
		public object GetMetadata(string metadataType)
		{
			XmlAttribute attribute = Xml.Attributes[metadataType];
			if (attribute == null)
				return null;
			return metadataType == "lockItem" ? (object)bool.Parse(attribute.Value) : attribute.Value;
		}

		public void SetMetadata(string metadataType, object value)
		{
			if (value == null)
				Xml.RemoveAttribute(metadataType);
			else
				Xml.SetAttribute(metadataType, ToText(value));
		}

		/// <summary>
		/// The methods of a running server (end a session, flush a cache); no server runs here, so
		/// executing one changes nothing.
		/// </summary>
		public ConfigurationMethodCollection Methods
		{
			get { return new ConfigurationMethodCollection(); }
		}

		/// <summary>
		/// The type of the public property named like the attribute (case aside) on the element's
		/// class, else on its parent's, or string.
		/// </summary>
		Type AttributeType(string attributeName)
		{
			foreach (Type owner in new Type[] { GetType(), Parent })
			{
				foreach (PropertyInfo property in (owner ?? typeof(object)).GetProperties(BindingFlags.Public | BindingFlags.Instance))
				{
					Type type = property.PropertyType;
					if (string.Equals(property.Name, attributeName, StringComparison.OrdinalIgnoreCase) && property.GetIndexParameters().Length == 0
						&& (type.IsPrimitive || type.IsEnum || type == typeof(TimeSpan) || type == typeof(string)))
						return type;
				}
			}
			return typeof(string);
		}

		static string ToText(object value)
		{
			if (value is bool)
				return (bool)value ? "true" : "false";
			if (value is Enum)
				return value.ToString().Replace(" ", "");
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}

	public class ConfigurationSection : ConfigurationElement
	{
		protected internal ConfigurationSection()
		{
		}
	}

	public sealed class ConfigurationAttribute
	{
		readonly XmlElement owner;
		readonly string name;

		internal ConfigurationAttribute(XmlElement owner, string name)
		{
			this.owner = owner;
			this.name = name;
		}

		/// <summary>
		/// Removes the value set at this level.
		/// </summary>
		public void Delete()
		{
			owner.RemoveAttribute(name);
		}
	}

	public sealed class ConfigurationMethodCollection
	{
		public ConfigurationMethod this[string name]
		{
			get { return new ConfigurationMethod(); }
		}
	}

	public sealed class ConfigurationMethod
	{
		public ConfigurationMethodInstance CreateInstance()
		{
			return new ConfigurationMethodInstance();
		}
	}

	public sealed class ConfigurationMethodInstance
	{
		public void Execute()
		{
		}
	}
}
