/*
 * Wraps one XML response from pmmcli and answers questions about it through XPath lookups. The
 * constructor parses the whole string once into an XPathDocument. Each query creates a fresh
 * navigator from that document, so queries can be made in any order. Values come back as InnerXml,
 * or null when the node is absent, and GetFinishedMessage flattens nested message and object
 * elements into indented text.
 */
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace pmm_back_compat_common
{
	public class PmmCliResponseParser
	{
		XPathDocument m_responce;

		public PmmCliResponseParser(string response)
		{
			StringReader str_reader = new StringReader(response);
			XmlTextReader xml_reader = new XmlTextReader(str_reader);
			// The null resolver stops DTDs and external entities from being fetched while parsing.
			xml_reader.XmlResolver = null;
			m_responce = new XPathDocument(xml_reader);
		}

		string GetSingleValue(string xpath)
		{
			XPathNavigator navigator = m_responce.CreateNavigator();
			navigator = navigator.SelectSingleNode(xpath);

			if (navigator == null)
			{
				return null;
			}
			// InnerXml returns the node's content including any child markup, not just its text;
			// for an attribute it is the attribute value.
			return navigator.InnerXml;
		}
		
		bool HasNode(string xpath)
		{
			XPathNavigator navigator = m_responce.CreateNavigator();
			navigator = navigator.SelectSingleNode(xpath);

			return (navigator != null);
		}

		public string GetErrorCode()
		{
			return (GetSingleValue("/response/errcode"));
		}

		public string GetErrorMsg()
		{
			return (GetSingleValue("/response/errmsg"));
		}
		
		public string GetTaskId()
		{
			return (GetSingleValue("/response/data/task-id"));
		}

		/// <summary>
		/// True whenever a finished element exists, whatever its status attribute says.
		/// </summary>
		public bool IsFinishd()
		{
			return (HasNode("/response/data/task-status/finished"));
		}		

		public bool IsStopped()
		{
			return (HasNode("/response/data/task-status/stopped"));
		}

		public string GetFinishedMessage()
		{
			StringBuilder ret = new StringBuilder();
			
			XPathNavigator navigator = m_responce.CreateNavigator();
			XPathNavigator status          = navigator.SelectSingleNode("/response/data/task-status/finished/@status");
			XPathNodeIterator messages     = navigator.Select("/response/data/task-status/finished/message");
			XPathNodeIterator objects      = navigator.Select("/response/data/task-status/finished/object");

			if (status != null)
			{
				ret.AppendLine("Status: " + status.InnerXml);
			}

			// The Messages header appears only when there is at least one top-level message or
			// object.
			if (((messages != null) && ( messages.Count > 0)) ||
				((objects  != null) && ( objects.Count  > 0)))
			{
				ret.AppendLine("Messages: ");
				GetMessages(ret, messages, "");
				GetObjectMessages(ret, objects, "");
			}

			return ret.ToString();
		}

		static void GetObjectMessages(StringBuilder ret, XPathNodeIterator objects_iterator, string indent)
		{
			if (objects_iterator == null)
			{
				return;
			}

			foreach (XPathNavigator object_nav in objects_iterator) 
			{
				XPathNavigator type_attr = object_nav.SelectSingleNode("@type");
				XPathNavigator name_attr = object_nav.SelectSingleNode("@name");

				// For example, a top-level object of type domain named a.com prints "  Messages of
				// domain a.com:". Its messages follow at four spaces of indent, and its nested
				// objects' headers at six.
				ret.AppendFormat("{0}Messages of {1} {2}:\n", indent + "  ", type_attr == null ? "":type_attr.InnerXml, name_attr == null ? "":name_attr.InnerXml);
				XPathNodeIterator messages = object_nav.Select("./message");
				XPathNodeIterator objects  = object_nav.Select("./object");
				
				GetMessages(ret, messages, indent + "    ");
				GetObjectMessages(ret, objects, indent + "    ");
			}
		}
		
		static void GetMessages(StringBuilder ret, XPathNodeIterator messages_iterator, string indent)
		{
			if (messages_iterator == null)
			{
				return;
			}

			foreach (XPathNavigator message in messages_iterator) 
			{
				XPathNavigator err_attr = message.SelectSingleNode("@code");
				// "text" selects a child element named text, not the message's text nodes.
				XPathNavigator msg_text = message.SelectSingleNode("text");

				ret.AppendFormat("{0}Messasge (code {1}): {2}\n", indent, err_attr == null ? "":err_attr.InnerXml, msg_text == null ? "":msg_text.InnerXml);
			}
		}

		public bool HasRestoringConflicts()
		{
			return (HasNode("/response/data/restore-task-result/conflicts-description/conflict"));
		}

		/// <summary>
		/// A dump-overview directly under data takes precedence over one inside
		/// restore-task-result. GetSessionId checks the same two places in the same order.
		/// </summary>
		public string GetDumpOverview()
		{
			if (HasNode("/response/data/dump-overview"))
			{
				return GetSingleValue("/response/data/dump-overview");
			}
			else if (HasNode("/response/data/restore-task-result/dump-overview"))
			{
				return GetSingleValue("/response/data/restore-task-result/dump-overview");
			} else {
                return null;
            }
		}

		public string GetSessionId()
		{
			if (HasNode("/response/data/dump-overview"))
			{
				return GetSingleValue("/response/data/dump-overview/@session-id");
			}
			else if (HasNode("/response/data/restore-task-result/dump-overview"))
			{
				return GetSingleValue("/response/data/restore-task-result/dump-overview/@session-id");
			} else {
			    return null;
            }
		}
	}
}
