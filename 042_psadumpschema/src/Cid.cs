/*
 * A Cid describes one content container: its location, type, unpacked size, content files and
 * include/exclude items. GetRefCid derives a referrer container that shares this one's path, size
 * and file list. Content.getContentSize skips referrers, so only the original container's file
 * sizes are counted.
 */
using System;
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Cid & ContentFile <<

	public class Cid
	{
		[PSAXml]
		public CidTypeEntity type;

		[PSAXml]
		public string path;

		[PSAXml( "unpacksize" )]
		public CLong UnpackSize;

		[PSAXmlElement( "content-file" )]
		public List<ContentFile> ContentFile = new List<ContentFile>();

		[PSAXmlElement( "include-item" )]
		public List<string> IncludeItem = new List<string>();

		[PSAXmlElement( "exclude-item" )]
		public List<string> ExcludeItem = new List<string>();

		[PSAXml]
		public CBoolean referrer;

		[PSAXml]
		public string offset;

		[PSAXml]
		public string transport;

		[PSAXml]
		public CBoolean indexed;

		/// <summary>
		/// This method gets reference CIDs to manage a single entity content
		/// </summary>
		/// <returns>Reference container</returns>
		public Cid GetRefCid( CidType type, string offset )
		{
			Cid refCid = new Cid();

			refCid.path = path;
			refCid.UnpackSize = UnpackSize;
			// The reference shares this container's ContentFile list instance, so a file added to
			// either list appears in both.
			refCid.ContentFile = ContentFile;

			refCid.type = new CidTypeEntity( type );
			refCid.referrer = new CBoolean( true );
			if ( !String.IsNullOrEmpty( offset ) )
			{
				// Strips every leading slash or backslash, so "//a\b" becomes "a\b". An offset
				// made only of slashes becomes empty.
				while ( offset.StartsWith( "/" ) || offset.StartsWith( "\\" ) )
				{
					offset = offset.Substring( 1 );
				}
			}
			refCid.offset = offset;

			return refCid;
		}

		#region Reporting facilities

		public string str()
		{
			string result = String.Format( "{0}[{1}]",
												path,
												( type == null ? "" : type.Value.ToString() ) );
			if ( this.ContentFile != null )
			{
				string conteFileList = string.Empty;
				foreach ( ContentFile cf in ContentFile )
				{
					if ( conteFileList != string.Empty )
						conteFileList += ",";
					// File values are quoted, comma separated and appended right after the
					// bracket, for example path[type]'a','b'. A null entry gives ''.
					conteFileList += String.Format( "'{0}'", cf == null ? null : cf.Value );
				}
				result += conteFileList;
			}

			return result;
		}

		#endregion
	}

	public class ContentFile
	{
		[PSAXml]
		public CLong size;

		[PSAXmlText]
		public string Value;
	}

	#endregion
}
