/*
 * Describes a site's web hosting for the dump. Phosting holds the hosting's attributes,
 * preferences, scripting permissions, MIME types, PHP settings, installed applications, web and
 * FTP users and content, and DomainPhosting adds a domain's IPs and sites. The preferences tie in
 * the system user, log rotation, statistics, anonymous FTP, protected directories and two embedded
 * elements whose XML is taken ready made. The remaining classes are plain holders whose public
 * fields map to XML attributes or child elements through the PSAXml attributes.
 */
using System.Collections.Generic;

using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Physical hosting <<

	/// <summary>
	/// Physical hosting (web space) of a site; its files are the content.
	/// </summary>
	public class Phosting
	{
		[PSAXml( "www-root" )]
		public string wwwRoot;

		[PSAXml( "owner-guid" )]
		public string ownerGuid;

		[PSAXml]
		public CBoolean https;

		[PSAXml( "ssl-redirect" )]
		public CBoolean sslRedirect;

		[PSAXml( "at-domains" )]
		public CBoolean atDomains;

		[PSAXml]
		public CBoolean errdocs;

		/// <summary>
		/// This webstat attribute is separate from the 'webstat' element of PhostingPreferences,
		/// which holds a WebStat.
		/// </summary>
		[PSAXml]
		public WebstatValueEntity webstat;

		/// <summary>
		/// The field keeps its underscore, but the attribute is named 'wu-script'.
		/// </summary>
		[PSAXml( "wu-script" )]
		public CBoolean wu_script;

		[PSAXml( "iis-app-pool" )]
		public CBoolean iisAppPool;

		/// <summary>
		/// Hash of the private key of the site's certificate.
		/// </summary>
		[PSAXml]
		public string certificate;

		[PSAXml( "sitebuilder-site-id" )]
		public string siteBuilderSiteId;

		[PSAXmlElement]
		public PhostingPreferences preferences;

		[PSAXmlElement( "limits-and-permissions" )]
		public PhostingLimitsAndPermissions limitsAndPermissions;

		/// <summary>
		/// The two-argument container form leaves WriteEmpty false, so no 'mime-types' element is
		/// written for an empty list.
		/// </summary>
		[PSAXmlContainerElement( "mime-types", "mime-type" )]
		public List<MimeType> mimetypes;

		[PSAXmlElement( "php-settings" )]
		public PhpSettings phpSettings;

		/// <summary>
		/// Each installed application is a separate 'sapp-installed' element, with no container
		/// around them.
		/// </summary>
		[PSAXmlElement( "sapp-installed" )]
		public List<SappInstalled> sappInstalled;

		/// <summary>
		/// Web and FTP users sit in 'webusers' and 'ftpusers' containers, with one 'webuser' or
		/// 'ftpuser' item per entry.
		/// </summary>
		[PSAXmlContainerElement( "webusers", "webuser" )]
		public List<WebUser> webusers;

		[PSAXmlContainerElement( "ftpusers", "ftpuser" )]
		public List<FtpUser> ftpusers;

		[PSAXmlElement]
		public Content content;
	}

	/// <summary>
	/// The hosting of a domain: also its IPs and the sites of its webspace.
	/// </summary>
	public class DomainPhosting : Phosting
	{
		/// <summary>
		/// Domain-only fields; a plain Phosting has no properties or sites.
		/// </summary>
		[PSAXmlElement]
		public PhostingProperties properties;

		[PSAXmlElement]
		public Sites sites;
	}

	public class PhostingProperties
	{
		[PSAXmlElement]
		public List<Ip> ip;
	}

	public class PhostingLimitsAndPermissions
	{
		[PSAXmlElement]
		public Scripting scripting;
	}

	public class PhostingPreferences
	{
		[PSAXmlElement]
		public SysUser sysuser;

		[PSAXmlElement]
		public LogRotation logrotation;

		[PSAXmlElement( "webstat" )]
		public WebStat webStat;

		[PSAXmlElement]
		public AnonFtp anonftp;

		[PSAXmlElement]
		public List<PDir> pdir;

		[PSAXmlElement( "hotlink-protection" )]
		public HotlinkProtection hotlinkProtection;

		/// <summary>
		/// The field name is spelled perfomance, but the element is written as 'performance'.
		/// </summary>
		[PSAXmlElement( "performance" )]
		public Performance perfomance;

		/// <summary>
		/// Both embedded elements, 'dynamic-ip-security' and 'virtual-directories', are copied in
		/// ready made rather than built from fields.
		/// </summary>
		[PSAEmbeddedElement( "dynamic-ip-security" )]
		public IEmbeddedElement<DynamicIpSecurity> dynamicIpSecurity;

		/// <summary>
		/// The web server's description of the virtual directories.
		/// </summary>
		[PSAEmbeddedElement( "virtual-directories" )]
		public IEmbeddedElement<string> virtualDirs;
	}

	/// <summary>
	/// Which script engines the hosting (or a web user) may use; names are as in the hosting
	/// table.
	/// </summary>
	public class Scripting
	{
		/// <summary>
		/// Attribute names here are the field names as written, underscores included, for example
		/// 'asp_dot_net' and 'php_handler_id'.
		/// </summary>
		[PSAXml]
		public CBoolean asp;

		[PSAXml]
		public CBoolean asp_dot_net;

		/// <summary>
		/// Version values such as managed_runtime_version and php_version are plain strings, with
		/// no checks in this class.
		/// </summary>
		[PSAXml]
		public string managed_runtime_version;

		[PSAXml]
		public CBoolean ssi;

		[PSAXml]
		public CBoolean ssi_html;

		[PSAXml]
		public CBoolean php;

		[PSAXml]
		public string php_handler_id;

		[PSAXml]
		public PhpHandlerTypeEntity php_handler_type;

		[PSAXml]
		public string php_version;

		[PSAXml]
		public CBoolean php_isapi;

		[PSAXml]
		public CBoolean cgi;

		[PSAXml]
		public CBoolean perl;

		[PSAXml]
		public CBoolean python;

		[PSAXml]
		public string write_modify;

		[PSAXml]
		public string webdeploy;
	}

	public class MimeType
	{
		[PSAXml]
		public string ext;

		[PSAXml]
		public string value;
	}

	/// <summary>
	/// PHP settings: the notice text and the parameters.
	/// </summary>
	public class PhpSettings
	{
		[PSAXmlElement( "notice-text" )]
		public string noticeText;

		/// <summary>
		/// The list is named settings, but each entry is written as a 'setting' element.
		/// </summary>
		[PSAXmlElement( "setting" )]
		public List<NameValueElement> settings;
	}

	#endregion

	#region >> System, web and FTP users <<

	/// <summary>
	/// The system (OS) user of a hosting; home is relative to the domain's root.
	/// </summary>
	public class SysUser
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public string home;

		[PSAXml]
		public string quota;

		[PSAXml]
		public string shell;

		[PSAXmlElement]
		public Password password;

		/// <summary>
		/// The three-argument form sets WriteEmpty true, so an empty list still writes an empty
		/// 'scheduled-tasks' container.
		/// </summary>
		[PSAXmlContainerElement( "scheduled-tasks", "scheduled-task", true )]
		public List<ScheduledTask> scheduledTasks;
	}

	public class WebUser
	{
		[PSAXml]
		public string name;

		/// <summary>
		/// WebUser and FtpUser each nest a full SysUser of their own.
		/// </summary>
		[PSAXmlElement]
		public SysUser sysuser;

		[PSAXmlElement]
		public Scripting scripting;

		[PSAXmlElement]
		public Content content;
	}

	public class FtpUser
	{
		[PSAXml]
		public string name;

		[PSAXml( "external-id" )]
		public string externalId;

		[PSAXmlElement]
		public SysUser sysuser;

		[PSAXmlElement]
		public List<FtpUserPermission> permission;
	}

	#endregion

	#region >> Protected directories <<

	public class PDir
	{
		[PSAXml]
		public string name;

		[PSAXml]
		public string title;

		/// <summary>
		/// Each protected directory lists its users as repeated 'pduser' elements, each with its
		/// password.
		/// </summary>
		[PSAXmlElement]
		public List<PdUser> pduser;
	}

	public class PdUser
	{
		[PSAXml]
		public string name;

		[PSAXmlElement]
		public Password password;
	}

	#endregion

	#region >> Other hosting settings <<

	/// <summary>
	/// Log rotation: by time (period) or by size (maxsize).
	/// </summary>
	public class LogRotation
	{
		[PSAXml]
		public CBoolean enabled;

		[PSAXml]
		public CBoolean compress;

		[PSAXml]
		public CEmail email;

		[PSAXml( "max-number-of-logfiles" )]
		public string maxNumberOfLogfiles;

		/// <summary>
		/// Size-based and period-based rotation are separate child elements, and the maxsize is a
		/// plain string.
		/// </summary>
		[PSAXmlElement( "logrotation-maxsize" )]
		public string logrotationMaxsize;

		[PSAXmlElement( "logrotation-period" )]
		public LogrotationPeriod logrotationPeriod;
	}

	public class LogrotationPeriod
	{
		[PSAXml]
		public LogrotationPeriodTypeEntity period;
	}

	public class WebStat
	{
		[PSAXml( "stat-ttl" )]
		public string statTtl;
	}

	public class HotlinkProtection
	{
		[PSAXml]
		public CBoolean enabled;

		/// <summary>
		/// The @ is not part of the field's name, so each listed file extension is written as an
		/// 'extension' element.
		/// </summary>
		[PSAXmlElement]
		public List<string> @extension;

		[PSAXmlElement]
		public List<string> friend;
	}

	public class Performance
	{
		[PSAXml( "max-connections" )]
		public string maxConnections;

		[PSAXml( "traffic-bandwidth" )]
		public string trafficBandwidth;
	}

	#endregion
}
