// Stand-in for IIS's Microsoft.Web.Administration (a configuration file): one XML file
// (applicationHost.config, administration.config or a web.config) held in memory. A section is
// the element at its path (system.webServer/defaultDocument), under <location path="..."> when a
// location is given; elements asked for and missing are made, and those left empty are dropped
// again when the file is written. The file is written only when its content changed, with values
// as given: a character that XML cannot hold is not refused, and makes the file unreadable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.Web.Administration
{
	public sealed class Configuration
	{
		readonly string path;
		readonly XmlDocument document = new XmlDocument();
		readonly string loaded;
		readonly List<XmlElement> made = new List<XmlElement>();

		internal Configuration(string path)
		{
			this.path = path;
			if (File.Exists(path))
				document.Load(path);
			else
				document.LoadXml("<configuration />");
			loaded = document.OuterXml;
		}

		internal T Root<T>(string elementPath) where T : ConfigurationElement
		{
			return ConfigurationElement.Bind((T)Activator.CreateInstance(typeof(T), true), Find(document.DocumentElement, elementPath), this);
		}

		/// <summary>
		/// The child element of that name, made when missing.
		/// </summary>
		internal XmlElement Child(XmlElement parent, string name)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node is XmlElement && node.LocalName == name)
					return (XmlElement)node;
			}
			XmlElement child = document.CreateElement(name);
			made.Add(child);
			return (XmlElement)parent.AppendChild(child);
		}

		XmlElement Find(XmlElement parent, string elementPath)
		{
			foreach (string name in elementPath.Split('/'))
				parent = Child(parent, name);
			return parent;
		}

		XmlElement Location(string location)
		{
			if (string.IsNullOrEmpty(location))
				return document.DocumentElement;
			foreach (XmlElement element in Locations(location))
				return element;
			XmlElement added = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("location"));
			added.SetAttribute("path", location);
			made.Add(added);
			return added;
		}

		List<XmlElement> Locations(string location)
		{
			List<XmlElement> found = new List<XmlElement>();
			foreach (XmlNode node in document.DocumentElement.ChildNodes)
			{
				if (node is XmlElement && node.LocalName == "location"
					&& string.Equals(((XmlElement)node).GetAttribute("path").Trim('/'), location.Trim('/'), StringComparison.OrdinalIgnoreCase))
					found.Add((XmlElement)node);
			}
			return found;
		}

		public ConfigurationSection GetSection(string sectionPath, Type type)
		{
			return GetSection(sectionPath, type, null);
		}

		public ConfigurationSection GetSection(string sectionPath, string locationPath)
		{
			return GetSection(sectionPath, typeof(ConfigurationSection), locationPath);
		}

		public ConfigurationSection GetSection(string sectionPath, Type type, string locationPath)
		{
			return ConfigurationElement.Bind((ConfigurationSection)Activator.CreateInstance(type, true), Find(Location(locationPath), sectionPath), this);
		}

		/// <summary>
		/// Removes the settings kept for that location.
		/// </summary>
		public void RemoveLocationPath(string locationPath)
		{
			foreach (XmlElement element in Locations(locationPath))
				document.DocumentElement.RemoveChild(element);
		}

		/// <summary>
		/// The configSections declarations of the file.
		/// </summary>
		public SectionGroup RootSectionGroup
		{
			get { return new SectionGroup(Child(document.DocumentElement, "configSections")); }
		}

		internal void Save()
		{
			for (int i = made.Count - 1; i >= 0; i--)
			{
				XmlElement element = made[i];
				bool keep = element.HasChildNodes || (element.HasAttributes && element.LocalName != "location");
				XmlElement parent = element.ParentNode as XmlElement;
				if (!keep && parent != null)
				{
					parent.RemoveChild(element);
					parent.IsEmpty = !parent.HasChildNodes;
				}
			}
			made.Clear();
			if (document.OuterXml == loaded)
				return;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			MemoryStream stream = new MemoryStream();
			using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, IndentChars = "    ", CheckCharacters = false }))
				document.Save(writer);
			// XmlWriter writes such a character as a reference (&#x1;); it goes into the file as it is.
			string xml = Regex.Replace(Encoding.UTF8.GetString(stream.ToArray()), "&#x([0-9A-F]+);", match =>
			{
				int c = Convert.ToInt32(match.Groups[1].Value, 16);
				return ((c < 0x20 && c != 9 && c != 10 && c != 13) || c >= 0xFFFE) ? ((char)c).ToString() : match.Value;
			});
			File.WriteAllText(path, xml, new UTF8Encoding(false));
		}
	}

	public sealed class SectionGroup
	{
		internal readonly XmlElement Xml;

		internal SectionGroup(XmlElement xml)
		{
			Xml = xml;
		}
	}
}
