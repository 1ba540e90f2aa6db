/*
 * Formats each log entry as one unindented XML element for the FileLogWriter base, tagging it with
 * this process's id and a culture-independent timestamp.
 */
using System;
using System.Xml.Linq;


namespace ForeignMigratorCore.Logger
{
	/// <summary>
	/// Writes each entry as one XML element on its own line, e.g.
	/// &lt;entry level="Error" date="2024-01-02T10:00:00.123" pid="4120"&gt;&lt;message&gt;text&lt;/message&gt;&lt;details&gt;…&lt;/details&gt;&lt;/entry&gt;.
	/// </summary>
	public abstract class XmlFileLogWriter: FileLogWriter
	{
		/// <summary>
		/// Read once per writer, so every entry it writes carries the same pid.
		/// </summary>
		private readonly int m_processId = System.Diagnostics.Process.GetCurrentProcess().Id;

		public XmlFileLogWriter(string name, string fileName): base(name, fileName) {}

		protected override string createMessage(LogLevel level, DateTime date, string message, string details)
		{
			var entry = new XElement("entry",
				new XAttribute("level", level),
				new XAttribute("date", date.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.DateTimeFormatInfo.InvariantInfo)),
				new XAttribute("pid", m_processId),
				new XElement("message", message ?? string.Empty));
			// The details element is left out for null or empty details, while message is always
			// written, empty for null.
			if (!string.IsNullOrEmpty(details))
				entry.Add(new XElement("details", details));
			return entry.ToString(SaveOptions.DisableFormatting);
		}
	}
}
