/*
 * Describes an installed extension: name, version, release, enabled flag, settings as name/value
 * pairs, config text, content and webspace paths.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Extension <<

	public sealed class Extension
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public string version;

		[PSAXml]
		public string release;

		[PSAXml]
		public CBoolean enabled;

		[PSAXmlContainerElement( "settings", "setting" )]
		public List<NameValueElement> settings;

		[PSAXmlElement]
		public string config;

		[PSAXmlElement]
		public Content content;

		/// <summary>
		/// The paths sit under a webspace-paths container.
		/// </summary>
		[PSAXmlContainerElement( "webspace-paths", "path" )]
		public List<string> wespacePaths;
	}

	#endregion
}
