/*
 * Holds the object selection and dump-storage settings shared by the backup, restore and import
 * parameter classes, and writes them as XML fragments. Setters fill protected fields.
 * WriteDumpStorageCredentials and WriteDumpSpecification serialize those fields into an XmlWriter
 * made by CreateXmlWriter, and GetDumpSpecification wraps the result into a string. For local
 * storage with no directory set, pmm-ras.exe is run to ask for the root dir.
 */
using System;
using System.Xml.XPath;
using System.Xml;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using psacommon;


namespace pmm_back_compat_common
{
	public class PmmCliParams
	{
		/// <summary>
		/// True until any Add* call, and nothing here sets it back. Adding even an empty list
		/// switches to per-object selection.
		/// </summary>
		protected bool m_all = true;

		protected bool m_all_clients;
		protected bool m_all_domains;

        protected bool m_exclude_all_clients;
        protected bool m_exclude_all_domains;

		protected List<string> m_clients         = new List<string>();
		protected List<string> m_domains         = new List<string>();
		protected List<string> m_excluded_clients = new List<string>();
		protected List<string> m_excluded_domains = new List<string>();

		protected string m_xml_info_file;
		protected string m_dump_ftp_login = "";
		protected string m_dump_ftp_pass  = "";
		/// <summary>
		/// Null means local storage; any non-null value, even "", selects FTP storage.
		/// </summary>
		protected string m_dump_ftp_host;
		protected string m_dump_dir;
		/// <summary>
		/// Null leaves use-passive-ftp-mode out of the output.
		/// </summary>
		protected bool? m_dump_ftp_passive;

        protected bool m_suspend_objects = false;

		public void AddClient(string client)
		{
			m_all = false;
			m_clients.Add(client);
		}

		public void AddClients(IEnumerable<string> clients)
		{
		    m_all = false;
			m_clients.AddRange(clients);
		}

		public void AddDomain(string domain)
		{
		    m_all = false;
			m_domains.Add(domain);
		}

		public void AddDomains(IEnumerable<string> domains)
		{
            m_all = false;
			m_domains.AddRange(domains);
		}

		public void SetDumpFtpHost(string host)
		{
			m_dump_ftp_host = host;
		}
		
		public void SetDumpDir(string dir)
		{
			m_dump_dir = dir;
		}
		
		public void SetDumpFtpLogin(string login)
		{
			m_dump_ftp_login = login;
		}
		
		public void SetDumpFtpPass(string pass)
		{
			m_dump_ftp_pass = pass;
		}

        /// <summary>
        /// A rooted path is split: "C:\d\x.xml" gives dir "C:\d" and info file "x.xml". A relative
        /// path such as "sub\x.xml" is kept whole as the info file name, and m_dump_dir is left
        /// unchanged.
        /// </summary>
        public void SetDumpFile(string file)
        {
            if (Path.IsPathRooted(file))
            {
                m_dump_dir      = Path.GetDirectoryName(file);
                m_xml_info_file = Path.GetFileName(file);
            } else {
                m_xml_info_file = file;
            }
        }
		
		public void SetXmlInfoFile(string file)
		{
			m_xml_info_file = file;
		}

		protected void WriteMisc(XmlWriter writer)
		{
			writer.WriteStartElement("misc");
			writer.WriteAttributeString("backup-profile-name", "backup");
			writer.WriteAttributeString("owner-guid", "0000-0000-0000-0000");
			writer.WriteEndElement();
		}

		protected void WriteDumpStorageCredentials(XmlWriter writer)
		{
			writer.WriteStartElement("dumps-storage-credentials");

			if (m_dump_ftp_host == null)
			{
				writer.WriteAttributeString("storage-type", "local");
				// The ?? falls back only for null, so an empty m_dump_dir is written as an empty
				// root-dir.
				writer.WriteElementString("root-dir", m_dump_dir ?? GetLocalRootDir());
			}
			else {
				writer.WriteAttributeString("storage-type", "foreign-ftp");
				if (m_dump_ftp_passive != null)
				{
					writer.WriteAttributeString("use-passive-ftp-mode", (bool)m_dump_ftp_passive ? "true" : "false" );
				}

				// Each FTP child is written only when it is non-empty, in the order login,
				// password, hostname, root-dir.
				if (!String.IsNullOrEmpty(m_dump_ftp_login))
				{
				    writer.WriteElementString("login", m_dump_ftp_login);
				}
				if (!String.IsNullOrEmpty(m_dump_ftp_pass))
				{
				    writer.WriteElementString("password", m_dump_ftp_pass);
				}
				if (!String.IsNullOrEmpty(m_dump_ftp_host))
				{
				    writer.WriteElementString("hostname", m_dump_ftp_host);
				}
				if (!String.IsNullOrEmpty(m_dump_dir))
				{
				    writer.WriteElementString("root-dir", m_dump_dir);
				}
			}
			writer.WriteEndElement();
		}

        string GetLocalRootDir()
        {
            string pmm_ras = Path.Combine(psaobsolete.psa.getInstance()["PRODUCT_ROOT_D"], @"admin\bin64\pmm-ras.exe");
            // A nonzero exit code raises code 3 with the tool's combined output.
            psacommon.ExecUtils.ExecResult pmm_ras_result = psacommon.ExecUtils.execExtUtil(pmm_ras, psacommon.ExecUtils.escapeCmdArgument("--get-dumps-storage-credentials"));

            if (pmm_ras_result.ExitCode != 0)
            {
                throw new PmmCliException(3, "Pmm-ras execution error: " + pmm_ras_result.OutputString);
            }

            string open_tag = System.Text.RegularExpressions.Regex.Escape("<root-dir>");
            string close_tag = System.Text.RegularExpressions.Regex.Escape("</root-dir>");
            // The lookbehind and lookahead return only the text between the tags, so
            // "<root-dir>D:\dumps</root-dir>" yields "D:\dumps". Because . stops at a newline,
            // tags on separate lines give no match, and no match returns "".
            System.Text.RegularExpressions.Regex regExp = new System.Text.RegularExpressions.Regex(String.Format("(?<={0}).*(?={1})", open_tag, close_tag));

            System.Text.RegularExpressions.Match match = regExp.Match(pmm_ras_result.OutputString);
            if (match == null)
            {
                return "";
            }

            if (!match.Success)
            {
                return "";
            }

            return match.Value; 
        }

		protected void WriteDumpSpecification(XmlWriter writer)
		{
			writer.WriteStartElement("dump-specification");
			WriteDumpStorageCredentials(writer);

			// The element start and the credentials are already written when this throws. The
			// caller of GetDumpSpecification then gets the exception, not a partial string.
			if (m_xml_info_file == null)
			{
                throw new PmmCliException(1, "Xml info file not set");
            }
			writer.WriteElementString("name-of-info-xml-file", m_xml_info_file);

			writer.WriteEndElement();
		}
		
		protected static XmlWriter CreateXmlWriter(StringBuilder ret)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			// Even with WriteStartDocument calls, the output has no <?xml ...?> header, so the
			// strings can be embedded or piped as they are.
			settings.OmitXmlDeclaration = true;
			XmlWriter writer = XmlWriter.Create(ret, settings);

			return writer;
		}

		public string GetDumpSpecification()
		{
			StringBuilder ret = new StringBuilder();

			using (XmlWriter writer = CreateXmlWriter(ret))
			{
				writer.WriteStartDocument();

				WriteDumpSpecification(writer);

				writer.WriteEndDocument();
			}

			return ret.ToString();
		}
	}
}
