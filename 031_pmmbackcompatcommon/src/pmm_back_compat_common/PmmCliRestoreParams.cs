/*
 * Builds the restore task description XML from the inherited selection fields.
 * GetRestoreTaskDescription writes the source, then the objects to restore, then either
 * conflict-resolution policies or an ignore-conflicts rule. The source is the session id when
 * SetSessionId provided one. Otherwise it is a dump specification, which needs the info file set
 * or throws code 1.
 */
using System.Xml.XPath;
using System.Xml;
using System.Text;

namespace pmm_back_compat_common
{
	public class PmmCliRestoreParams : PmmCliParams
	{
        /// <summary>
        /// The default is resolution by policies; IgnoreRestoringConflicts switches to writing
        /// ignore-errors instead.
        /// </summary>
        bool m_restore_by_policies = true;
		string m_session_id;

		public string GetRestoreTaskDescription()
		{
			StringBuilder ret = new StringBuilder();

			using (XmlWriter writer = CreateXmlWriter(ret))
			{
				writer.WriteStartDocument();

				WriteRestoreTaskDescription(writer);

				writer.WriteEndDocument();
			}

			return ret.ToString();
		}

		void WriteIgnoreErrors(XmlWriter writer)
		{
			writer.WriteStartElement("ignore-errors");
			writer.WriteStartElement("ignore-error");
			writer.WriteAttributeString("type", "conflicts");
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		void WriteRestoreTaskDescription(XmlWriter writer)
		{
			writer.WriteStartElement("restore-task-description");
			writer.WriteAttributeString("owner-guid", "");
			writer.WriteAttributeString("owner-type", "server");
			
			WriteSource(writer);
			WriteObjectsToRestore(writer);

			if (m_restore_by_policies)
			{
				WriteConflictResolutionRules(writer);
			} else {
				WriteIgnoreErrors(writer);
			}

			writer.WriteEndElement();
		}

		void WriteConflictResolutionRules(XmlWriter writer)
		{
			writer.WriteStartElement("conflict-resolution-rules");
			writer.WriteStartElement("policy");

			// Each call nests three elements, for example
			// <timing><resolution><overwrite/></resolution></timing>.
			WritePolicyRule(writer, "timing", "overwrite");
			WritePolicyRule(writer, "resource-usage", "overuse");
			WritePolicyRule(writer, "configuration", "automatic"); 
		
			writer.WriteEndElement();	//policy
			writer.WriteEndElement();	//conflict-resolution-rules
		}

		void WritePolicyRule(XmlWriter writer, string conflict, string policy)
		{
			writer.WriteStartElement(conflict);
			writer.WriteStartElement("resolution");
			writer.WriteStartElement(policy);
			writer.WriteEndElement();	//policy
			writer.WriteEndElement();	//resolution
			writer.WriteEndElement();	//conflict-type	
		}
		
		void WriteObjectsToRestore(XmlWriter writer)
		{
			writer.WriteStartElement("objects");
			{
				writer.WriteStartElement("selected");
				{
				    // m_all is not checked here, so with no clients or domains added the selected
				    // element is written empty. Clients are written before domains.
				    foreach (string client in m_clients)
				    {
						WriteRestoreNode(writer, "client", "name", client);
					}

					foreach (string domain in m_domains)
					{
						WriteRestoreNode(writer, "domain", "name", domain);
					}
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// For a domain "a.com" this writes a node named domain with children-processing-type copy
		/// and one attribute, name=a.com.
		/// </summary>
		void WriteRestoreNode(XmlWriter writer, string name, string attr, string val)
		{
			writer.WriteStartElement("node");
			writer.WriteAttributeString("name", name);
			writer.WriteAttributeString("children-processing-type", "copy");
			writer.WriteStartElement("attributes");
			writer.WriteStartElement("attribute");
			writer.WriteAttributeString("name", attr);
			writer.WriteAttributeString("value", val);
			writer.WriteEndElement();	//attribute
			writer.WriteEndElement();	//attributes
			writer.WriteEndElement();	//node
		}
		
		void WriteSource(XmlWriter writer)
		{
			writer.WriteStartElement("source");
			if (m_session_id == null)
			{
				WriteDumpSpecification(writer);
			} else {
				writer.WriteElementString("session-id", m_session_id);
			}

			writer.WriteEndElement();
		}

		public void IgnoreRestoringConflicts()
        {
            m_restore_by_policies = false;
        }

		public void SetSessionId(string session_id)
		{
			m_session_id = session_id;
		}
	}
}
