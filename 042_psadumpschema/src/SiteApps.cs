using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Application packages <<

	/// <summary>
	/// The server's store of application packages.
	/// </summary>
	public class ApplicationVault
	{
		[PSAXmlElement( "sapp-packages-pool" )]
		public SAppPackagesPool sappPackagesPool;
	}

	public class SAppPackagesPool
	{
		[PSAXmlElement( "sapp-package" )]
		public List<SAppPackage> sappPackage;
	}

	/// <summary>
	/// An application package; its archive is the content. Uploaded and visible are empty
	/// elements present when set.
	/// </summary>
	public class SAppPackage
	{
		[PSAXmlElement( "sapp-name" )]
		public string sappName;

		[PSAXmlElement( "sapp-version" )]
		public string sappVersion;

		[PSAXmlElement( "sapp-release" )]
		public string sappRelease;

		[PSAXmlElement( "sapp-package-id" )]
		public string sappPackageId;

		[PSAXmlElement( "sapp-uploaded" )]
		public EmptyTypeEntity sappUploaded;

		[PSAXmlElement( "sapp-visible" )]
		public EmptyTypeEntity sappVisible;

		[PSAXmlElement]
		public SAppPackageSettings settings;

		[PSAXmlElement]
		public Content content;
	}

	public class SAppPackageSettings
	{
		[PSAXmlElement]
		public List<SAppPackageSetting> setting;
	}

	/// <summary>
	/// A setting may hold several values.
	/// </summary>
	public class SAppPackageSetting
	{
		[PSAXmlElement]
		public string name;

		[PSAXmlElement]
		public List<string> value;
	}

	#endregion

	#region >> Installed applications <<

	/// <summary>
	/// An application installed on a site, as the panel's aps tool describes it ("sapp-installed").
	/// </summary>
	public class SappInstalled
	{
		[PSAXmlElement( "cache-id" )]
		public string cacheId;

		[PSAXmlElement( "sapp-spec" )]
		public SappSpec sappSpec;

		[PSAXmlElement( "aps-registry-id" )]
		public ApsRegistryId apsRegistryId;

		[PSAXmlElement( "sapp-param" )]
		public List<SappParam> sappParam;

		[PSAXmlElement( "sapp-installdir" )]
		public SappInstalldir sappInstalldir;

		[PSAXmlElement]
		public List<Database> database;

		/// <summary>
		/// Ids of the application's databases, read from the aps tool; not written.
		/// </summary>
		public List<string> databaseIds;

		[PSAXmlElement( "sapp-entry-point" )]
		public List<SappEntryPoint> entryPoint;

		[PSAXmlElement( "sapp-settings" )]
		public SAppPackageSettings settings;

		[PSAXmlElement]
		public SappContext context;

		/// <summary>
		/// The application's own backup (base64).
		/// </summary>
		[PSAXmlElement( "apsc-data" )]
		public string apscData;
	}

	public class SappSpec
	{
		[PSAXmlElement( "sapp-name" )]
		public string sappName;

		[PSAXmlElement( "sapp-version" )]
		public string sappVersion;

		[PSAXmlElement( "sapp-release" )]
		public string sappRelease;

		[PSAXmlElement( "sapp-package-id" )]
		public string sappPackageId;
	}

	public class SappParam
	{
		[PSAXmlElement( "sapp-param-name" )]
		public EncodingElementEntity sappParamName;

		[PSAXmlElement( "sapp-param-value" )]
		public EncodingElementEntity sappParamValue;
	}

	/// <summary>
	/// Where the application is installed; sapp-ssl is present for an https location.
	/// </summary>
	public class SappInstalldir
	{
		[PSAXmlElement( "sapp-prefix" )]
		public string sappPrefix;

		[PSAXmlElement( "sapp-ssl" )]
		public EmptyTypeEntity sappSsl;

		[PSAXmlElement( "aps-registry-id" )]
		public ApsRegistryId apsRegistryId;
	}

	public class SappEntryPoint
	{
		[PSAXmlElement]
		public string label;

		[PSAXmlElement]
		public string description;

		[PSAXmlElement]
		public CBoolean hidden;

		[PSAXmlElement]
		public CBoolean http;

		[PSAXmlElement]
		public string icon;

		[PSAXmlElement( "limits-and-permissions" )]
		public SappLimitsAndPermissions limitsAndPermissions;
	}

	public class SappLimitsAndPermissions
	{
		[PSAXmlElement]
		public SappPermission permission;
	}

	public class SappPermission
	{
		[PSAXml( "name" )]
		public string permissionCode;

		[PSAXml( "class" )]
		public string permissionClass;
	}

	/// <summary>
	/// What the application is installed for (its type attribute, e.g. a site or a subscription).
	/// </summary>
	public class SappContext
	{
		public SappContext( string type )
		{ this.type = type; }

		[PSAXml]
		public string type;
	}

	#endregion
}
