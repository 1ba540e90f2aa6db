/*
 * Settings for anonymous FTP: flags for public access, incoming uploads and showing the login
 * message, plus its content, the login message text and lists of named limits and permissions.
 */
using System.Collections.Generic;

using psadumpschema.Types;
using psadumpschema.ArchiveWriter;

namespace psadumpschema
{
	#region >> AnonFtp <<

	public class AnonFtp
	{
		[PSAXml]
		public CBoolean pub;

		[PSAXml]
		public CBoolean incoming;

		[PSAXml( "display-login" )]
		public CBoolean displayLogin;

		[PSAXmlElement]
		public Content content;

		[PSAXmlElement( "anonftp-limit" )]
		public List<AnonFtpLimit> anonftpLimit;

		[PSAXmlElement( "anonftp-permission" )]
		public List<AnonFtpPermission> anonftpPermission;

		[PSAXmlElement( "login-message" )]
		public string loginMessage;
	}

	/// <summary>
	/// A limit passes its value as text to the base constructor and keeps its kind in name.
	/// </summary>
	public class AnonFtpLimit : TextTypeEntity
	{
		public AnonFtpLimit( string Value )
			: base( Value ) { }

		[PSAXml]
		public AnonFtpLimitNameTypeEntity name;
	}

	/// <summary>
	/// A permission has no text value, only a name.
	/// </summary>
	public class AnonFtpPermission : EmptyTypeEntity
	{
		[PSAXml]
		public AnonFtpPermissionNameTypeEntity name;
	}

	#endregion
}
