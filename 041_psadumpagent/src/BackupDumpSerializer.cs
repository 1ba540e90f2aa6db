using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using ixvarel;
using psadumpschema;
using psadumpschema.Types;

namespace psadumpagent
{
	/// <summary>
	/// Writes a dump into the repository as XML, by reflection over the public fields of the
	/// schema objects and their mapping attributes: PSAXml fields are attributes, PSAXmlText the
	/// element's text, PSAXmlElement child elements (one a list item), PSAXmlContainerElement a
	/// list inside a container element, PSAEmbeddedElement ready-made XML, and
	/// PSAReferenceXmlElement objects written to files of their own (their info files, named by
	/// the FileNameStructureCreator) with a reference element (guid, name, path of the file from
	/// the referring file's folder) in their owner. Elements follow the order of the fields, a
	/// base class's first, except that one with WriteAfter follows the field it names; a field
	/// with SupportedPanelVersion is written only when the dump's version is at least FromVersion.
	/// Every file is a migration-dump element with the dump's attributes: the main file (of
	/// getBackupMainXmlFilename) holds the whole MigrationDump, where the object whose info file
	/// it is stands in full; another holds its one object.
	/// </summary>
	public class BackupDumpSerializer : IDumpSerializer
	{
		private const string RootElement = "migration-dump";

		private static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();

		private readonly DumpEnv m_env;
		private readonly MigrationDump m_dump;
		private readonly FileNameStructureCreator m_fsCreator;
		private readonly string m_ownerGuid;
		private readonly string m_ownerType;
		private readonly Version m_dumpVersion;
		private readonly Queue<Tuple<string, string, object>> m_pending = new Queue<Tuple<string, string, object>>();
		private readonly HashSet<string> m_files = new HashSet<string>();
		private string m_currentFile;
		private readonly List<object> m_fileObjects = new List<object>();
		private string m_mainDumpFileName;
		private string m_exportFileName;

		public BackupDumpSerializer(DumpEnv env, MigrationDump dump, FileNameStructureCreator fsCreator, string ownerGuid, string ownerType)
		{
			m_env = env;
			m_dump = dump;
			m_fsCreator = fsCreator;
			m_ownerGuid = ownerGuid;
			m_ownerType = ownerType;
			Version.TryParse(dump.DumpVersion, out m_dumpVersion);
		}

		public string MainDumpFileName
		{
			get { return m_mainDumpFileName; }
		}

		public string ExportFileName
		{
			get { return m_exportFileName; }
		}

		public void Serialize()
		{
			m_mainDumpFileName = m_env.getBackupMainXmlFilename();
			m_files.Add(m_mainDumpFileName);
			writeFile(m_mainDumpFileName, null, m_dump);
			while (m_pending.Count > 0)
			{
				Tuple<string, string, object> file = m_pending.Dequeue();
				writeFile(file.Item1, file.Item2, file.Item3);
			}
			DumpStatus.LocalDumpCreated = true;

			if (m_env.Repository.GetExporter() != null)
			{
				m_exportFileName = m_env.Repository.GetExporter().GetDstFilePath();
				DumpStatus.ExportDumpCreated = !m_env.Repository.HasExportFailed;
			}
		}

		#region Files

		/// <summary>
		/// Writes one file: the whole dump when element is null, else the object as that element.
		/// </summary>
		private void writeFile(string file, string element, object dumpObject)
		{
			m_env.addDebug(string.Format("Write dump file '{0}'", file));
			string tempFile = CommonEnv.GetTempFileName("bds-wf-xml");
			try
			{
				m_currentFile = file;
				m_fileObjects.Clear();
				if ((dumpObject ?? m_dump.admin) != null)
					m_fileObjects.Add(dumpObject ?? m_dump.admin);
				XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
				using (XmlWriter writer = XmlWriter.Create(tempFile, settings))
				{
					writer.WriteStartElement(RootElement);
					writeAttributes(writer, m_dump);
					if (element == null)
						writeElements(writer, m_dump);
					else
						writeElement(writer, element, dumpObject);
					writer.WriteEndElement();
				}

				int slash = file.LastIndexOf('/');
				string dir = slash < 0 ? string.Empty : file.Substring(0, slash);
				string name = file.Substring(slash + 1);
				long size = new FileInfo(tempFile).Length;
				m_env.AddFileToRepository(tempFile, dir, name);
				m_env.Statistics.DumpSize += size;

				if (element == null)
				{
					Tuple<string, string, string, string> main = m_env.GetMainDumpInfo();
					m_env.AddDiscoveryToRepository(dir, name, size, main.Item4, main.Item3, m_ownerGuid, m_ownerType, true);
				}
				else
					m_env.AddDiscoveryToRepository(dir, name, size, fieldText(dumpObject, "id"), fieldText(dumpObject, "guid"), m_ownerGuid, m_ownerType, false);
				foreach (object fileObject in m_fileObjects)
					m_env.CreateDumpIndex(dir, name, m_fsCreator.GetObjectIndexData(fileObject));
			}
			finally
			{
				FileUtils.TryDeleteFile(tempFile);
			}
		}

		private static string fieldText(object dumpObject, string name)
		{
			FieldInfo field = dumpObject.GetType().GetField(name);
			object value = field == null ? null : field.GetValue(dumpObject);
			return value == null ? null : text(value);
		}

		/// <summary>
		/// The path of file as seen from the folder of the file being written.
		/// </summary>
		private string relativeToCurrent(string file)
		{
			int slash = m_currentFile.LastIndexOf('/');
			string dir = slash < 0 ? string.Empty : m_currentFile.Substring(0, slash + 1);
			return file.StartsWith(dir) ? file.Substring(dir.Length) : file;
		}

		#endregion

		#region Objects

		/// <summary>
		/// The fields of a type in the order they are written: a base class's before its derived
		/// class's, each in declaration order, then each WriteAfter field moved behind the field
		/// it names (behind those already moved there).
		/// </summary>
		private static List<FieldInfo> orderedFields(Type type)
		{
			lock (s_fields)
			{
				List<FieldInfo> result;
				if (s_fields.TryGetValue(type, out result))
					return result;

				List<Type> chain = new List<Type>();
				for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
					chain.Insert(0, t);
				List<FieldInfo> fields = chain.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
					.OrderBy(f => f.MetadataToken)).ToList();

				result = fields.Where(f => writeAfter(f) == null).ToList();
				foreach (FieldInfo field in fields.Where(f => writeAfter(f) != null))
				{
					int index = result.FindIndex(f => f.Name == writeAfter(field));
					if (index < 0)
						index = result.Count;
					else
						for (index++; index < result.Count && writeAfter(result[index]) == writeAfter(field); index++) ;
					result.Insert(index, field);
				}
				s_fields[type] = result;
				return result;
			}
		}

		private static string writeAfter(FieldInfo field)
		{
			PSAXmlElement element = field.GetCustomAttribute<PSAXmlElement>();
			return element == null ? null : element.WriteAfter;
		}

		private bool isWritten(FieldInfo field)
		{
			SupportedPanelVersion supported = field.GetCustomAttribute<SupportedPanelVersion>();
			return supported == null || m_dumpVersion == null || m_dumpVersion >= new Version(supported.FromVersion);
		}

		private static bool isSimple(object value)
		{
			return value is string || value is DumpObject || value is Enum || value.GetType().IsPrimitive || value is DateTime;
		}

		private static string text(object value)
		{
			if (value is bool)
				return (bool)value ? "true" : "false";
			IFormattable formattable = value as IFormattable;
			return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
		}

		private void writeAttributes(XmlWriter writer, object dumpObject)
		{
			foreach (FieldInfo field in orderedFields(dumpObject.GetType()))
			{
				PSAXml attribute = field.GetCustomAttribute<PSAXml>();
				object value = field.GetValue(dumpObject);
				if (attribute != null && value != null && isWritten(field))
					writer.WriteAttributeString(attribute.Name ?? field.Name, text(value));
			}
		}

		private void writeElement(XmlWriter writer, string name, object value)
		{
			if (value == null)
				return;
			if (value is Content)
				m_env.Statistics.DumpSize += ((Content)value).getContentSize();

			if (value is XmlElement)
				writeXml(writer, name, ((XmlElement)value).OuterXml);
			else if (isSimple(value))
				writer.WriteElementString(name, text(value));
			else
			{
				writer.WriteStartElement(name);
				writeAttributes(writer, value);
				foreach (FieldInfo field in orderedFields(value.GetType()))
					if (field.GetCustomAttribute<PSAXmlText>() != null && field.GetValue(value) != null)
						writer.WriteString(text(field.GetValue(value)));
				writeElements(writer, value);
				writer.WriteEndElement();
			}
		}

		private void writeElements(XmlWriter writer, object dumpObject)
		{
			foreach (FieldInfo field in orderedFields(dumpObject.GetType()))
			{
				object value = field.GetValue(dumpObject);
				if (value == null || !isWritten(field))
					continue;

				PSAEmbeddedElement embedded = field.GetCustomAttribute<PSAEmbeddedElement>();
				PSAXmlElement element = field.GetCustomAttribute<PSAXmlElement>();
				PSAXmlContainerElement container = field.GetCustomAttribute<PSAXmlContainerElement>();
				PSAReferenceXmlElement reference = field.GetCustomAttribute<PSAReferenceXmlElement>();
				if (embedded != null)
					writeEmbedded(writer, embedded.Name, value);
				else if (element != null)
				{
					if (value is IEnumerable && !(value is string))
						foreach (object item in (IEnumerable)value)
							writeElement(writer, element.Name ?? field.Name, item);
					else
						writeElement(writer, element.Name ?? field.Name, value);
				}
				else if (container != null)
				{
					List<object> items = ((IEnumerable)value).Cast<object>().ToList();
					if (items.Count == 0 && !container.WriteEmpty)
						continue;
					writer.WriteStartElement(container.ContainerName);
					foreach (object item in items)
						writeElement(writer, container.ItemName, item);
					writer.WriteEndElement();
				}
				else if (reference != null)
					foreach (object item in (IEnumerable)value)
						writeReference(writer, reference, item);
			}
		}

		/// <summary>
		/// A referenced object is written in full where its info file is the file being written,
		/// or where it has no place registered; else a reference element, and its file later.
		/// </summary>
		private void writeReference(XmlWriter writer, PSAReferenceXmlElement reference, object item)
		{
			string file = m_fsCreator.IsObjectPathRegistered(item) ? m_fsCreator.GetObjectContentFileName(item, "info", ".xml", true) : null;
			if (file == null || file == m_currentFile)
			{
				if (file != null)
					m_fileObjects.Add(item);
				writeElement(writer, reference.ElementName, item);
				return;
			}

			writer.WriteStartElement(reference.ReferenceElementName);
			if (item is IXmlReference)
				writer.WriteAttributeString("guid", ((IXmlReference)item).Guid);
			if (item is INamedDumpObject)
				writer.WriteAttributeString("name", ((INamedDumpObject)item).Name);
			writer.WriteAttributeString("path", relativeToCurrent(file));
			writer.WriteEndElement();

			if (m_files.Add(file))
				m_pending.Enqueue(Tuple.Create(file, reference.ElementName, item));
		}

		/// <summary>
		/// EmbeddedXml is written as it is (inside an element of the name unless it is one);
		/// EmbeddedValue as its value, an empty element for null.
		/// </summary>
		private void writeEmbedded(XmlWriter writer, string name, object value)
		{
			Type type = value.GetType();
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EmbeddedXml<>))
				writeXml(writer, name, (string)type.GetProperty("Xml").GetValue(value));
			else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EmbeddedValue<>))
			{
				object embeddedValue = type.GetProperty("Value").GetValue(value);
				if (embeddedValue == null)
					writer.WriteElementString(name, null);
				else
					writeElement(writer, name, embeddedValue);
			}
			else
				writeElement(writer, name, value);
		}

		private static void writeXml(XmlWriter writer, string name, string xml)
		{
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.LoadXml("<embedded>" + xml + "</embedded>");
			XmlNode root = document.DocumentElement;
			if (root.ChildNodes.Count == 1 && root.FirstChild.Name == name)
			{
				root.FirstChild.WriteTo(writer);
				return;
			}
			writer.WriteStartElement(name);
			foreach (XmlNode node in root.ChildNodes)
				node.WriteTo(writer);
			writer.WriteEndElement();
		}

		#endregion
	}
}
