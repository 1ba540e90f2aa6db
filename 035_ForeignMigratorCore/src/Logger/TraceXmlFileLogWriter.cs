/*
 * Narrows the XML file writer to errors and warnings only.
 */
using System;


namespace ForeignMigratorCore.Logger
{
	/// <summary>
	/// Summary description for TraceXmlFileLogWriter.
	/// </summary>
	public class TraceXmlFileLogWriter : XmlFileLogWriter
	{
		public TraceXmlFileLogWriter(string name, string fileName): base(name, fileName) {}

		protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			// Levels are compared with ==, so a combined level such as Error|Warning (0x0C) is not
			// accepted.
			return level == LogLevel.Error || level == LogLevel.Warning;
		}
	}
}
