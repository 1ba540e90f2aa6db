/*
 * Turns backup settings into the XML task description that is passed to the backup tool. Settings
 * come either from the inherited setters and Add* calls or from ParseConfigFile, and both fill the
 * same protected fields of PmmCliParams. GetBackupTaskDescription then reads those fields and
 * writes the misc, storage-credential and backup-specification elements in that order. Adding any
 * domain or client clears the inherited m_all flag, so the specification changes from one
 * whole-server object to a list of named objects.
 */
using System;
using System.Xml.XPath;
using System.Xml;
using System.Text;
using System.IO;


namespace pmm_back_compat_common
{
	public class PmmCliBackupParams : PmmCliParams
	{
		/// <summary>
		/// Reads the selection and storage settings from a config file. Each domain or client
		/// listed there is appended to the current lists, which makes the backup a selective one.
		/// </summary>
		public void ParseConfigFile(string config_file)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, DTDs and external entities named in the config file are not
			// fetched while it loads.
			doc.XmlResolver = null;
			doc.Load(config_file);

			XmlElement settings = doc.DocumentElement["settings"];
			if (settings != null)
			{
			    // && binds tighter than ||, so objects are suspended when either stop-cp or
			    // stop-domains is exactly "true". Any other value, or a missing attribute, leaves
			    // the flag false.
			    m_suspend_objects = settings.Attributes["stop-cp"] != null && settings.Attributes["stop-cp"].Value == "true"
                                 || settings.Attributes["stop-domains"] != null && settings.Attributes["stop-domains"].Value == "true";

			    // FTP storage is read only when this attribute is present and exactly "false". If
			    // it is absent, the storage fields keep their current values.
			    if (settings.Attributes["save-on-local-drive"] != null && settings.Attributes["save-on-local-drive"].Value == "false")
			    {
			        XmlElement ftp = doc.DocumentElement["ftp"];
			        if (ftp != null)
			        {
			            // A missing server-name still stores "" here. WriteDumpStorageCredentials
			            // checks the host only against null, so the output becomes foreign-ftp
			            // storage with no hostname element.
			            m_dump_ftp_host = ftp.HasAttribute("server-name") ? ftp.Attributes["server-name"].Value : "";
			            m_dump_dir = ftp.HasAttribute("server-base-dir") ? ftp.Attributes["server-base-dir"].Value : "";
			            // When the attribute is absent the nullable passive flag becomes false,
			            // not null, so use-passive-ftp-mode="false" is written.
			            m_dump_ftp_passive = ftp.HasAttribute("passive-mode") ? ftp.Attributes["passive-mode"].Value == "true" : false;

			            if (ftp.HasAttribute("login"))
			            {
			                m_dump_ftp_login = ftp.HasAttribute("login") ? ftp.Attributes["login"].Value : "";
			                m_dump_ftp_pass  = ftp.HasAttribute("password") ? ftp.Attributes["password"].Value : "";
			                try {
			                    if (m_dump_ftp_pass.Length > 0)
			                    {
				                    Encoding enc = Encoding.Unicode;
				                    // The stored password is base64 of UTF-16 text. If decoding
				                    // fails, the catch keeps the attribute value exactly as it was
				                    // read.
				                    m_dump_ftp_pass = enc.GetString(Convert.FromBase64String(m_dump_ftp_pass));
			                    }
			                } catch {}
			            }
			        }
			    }

				// This runs after the FTP block, so a file-name overrides the directory taken from
				// server-base-dir. For example, "C:\dumps\b.xml" gives dir "C:\dumps" and info
				// file "b.xml". A bare "b.xml" gives dir "", which is non-null, so it is written
				// as the local root-dir instead of asking pmm-ras.
				string dump_filename = settings.HasAttribute("file-name") ? settings.Attributes["file-name"].Value : "";
                if (!string.IsNullOrEmpty(dump_filename))
			    {
				    m_dump_dir = Path.GetDirectoryName(dump_filename);
				    m_xml_info_file = Path.GetFileName(dump_filename);
			    }
			}

			XmlElement domains = doc.DocumentElement["domains"];
			if (domains != null)
			{
			    // The foreach casts each child to XmlElement, so the list may hold only elements.
			    // Children without a name attribute are skipped.
			    foreach (XmlElement domain in domains.ChildNodes)
			    {
			        if (domain.HasAttribute("name"))
			        {
			            AddDomain(domain.Attributes["name"].Value);
			        }
                }
			}

			XmlElement clients = doc.DocumentElement["clients"];
			if (clients != null)
			{
                foreach (XmlElement client in clients.ChildNodes)
                {
                    if (client.HasAttribute("name"))
                    {
                        AddClient(client.Attributes["name"].Value);
                    }
                }
			}
		}

		/// <summary>
		/// Returns the description as a string with no XML declaration. The using block disposes
		/// the writer, which flushes it into the builder before ToString runs.
		/// </summary>
		public string GetBackupTaskDescription()
		{
			StringBuilder ret = new StringBuilder();

			using (XmlWriter writer = CreateXmlWriter(ret))
			{
				writer.WriteStartDocument();

				writer.WriteStartElement("backup-task-description");

				WriteMisc(writer);

				WriteDumpStorageCredentials(writer);

				WriteBackupSpecification(writer);

				writer.WriteEndElement();

				writer.WriteEndDocument();
			}

			return ret.ToString();
		}

		void WriteBackupSpecification(XmlWriter writer)
		{
			writer.WriteStartElement("backup-specification");
			{
				// This element is always written, and always empty.
				writer.WriteStartElement("backup-options");
				writer.WriteEndElement();
	
				// m_all stays true only while no client or domain has been added. In that case the
				// whole server is the single object and the exclusion lists are not written.
				if (m_all)
				{
					WriteObjectToBackup(writer, "server", null);
				} else {
					foreach (string client in m_clients)
					{
						WriteObjectToBackup(writer, "client", client);
					}
					foreach (string domain in m_domains)
					{
						WriteObjectToBackup(writer, "domain", domain);
					}

					foreach (string client in m_excluded_clients)
					{
						WriteObjectToExclude(writer, "client", client);
					}
					foreach (string domain in m_excluded_domains)
					{
						WriteObjectToExclude(writer, "domain", domain);
					}
				}

				// These four flags are written whether or not m_all is set, after any named
				// objects.
				if (m_all_clients)
				{
					WriteObjectToBackupAll(writer, "client");
				}
				if (m_all_domains)
				{
					WriteObjectToBackupAll(writer, "domain");
				}

				if (m_exclude_all_clients)
				{
					WriteObjectToExcludeAll(writer, "client");
				}
				if (m_exclude_all_domains)
				{
					WriteObjectToExcludeAll(writer, "domain");
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// A null name leaves out the name attribute, as for the server object; the type attribute
		/// is always written.
		/// </summary>
		void WriteObjectToBackup(XmlWriter writer, string type, string name)
		{
			writer.WriteStartElement("object-to-backup");

			if (name != null)
			{
				writer.WriteAttributeString("name", name);
			}
			writer.WriteAttributeString("type", type);
			writer.WriteEndElement();
		}

		void WriteObjectToExclude(XmlWriter writer, string type, string name)
		{
			writer.WriteStartElement("object-to-exclude");
			writer.WriteAttributeString("name", name);
			writer.WriteAttributeString("type", type);
			writer.WriteEndElement();
		}

		void WriteObjectToBackupAll(XmlWriter writer, string type)
		{
			writer.WriteStartElement("object-to-backup");
			writer.WriteAttributeString("all", "true");
			writer.WriteAttributeString("type", type);
			writer.WriteEndElement();
		}

		void WriteObjectToExcludeAll(XmlWriter writer, string type)
		{
			writer.WriteStartElement("object-to-exclude");
			writer.WriteAttributeString("all", "true");
			writer.WriteAttributeString("type", type);
			writer.WriteEndElement();
		}
	}
}
