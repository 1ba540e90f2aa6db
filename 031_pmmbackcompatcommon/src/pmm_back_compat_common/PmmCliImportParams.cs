/*
 * Builds the storage-credential XML and the destination dump-specification XML for an import.
 */
using System.Xml.XPath;
using System.Xml;
using System.Text;

namespace pmm_back_compat_common
{
	public class PmmCliImportParams : PmmCliParams
	{
		string m_file_destination;

		public string GetDumpStorageCredentials()
		{
			StringBuilder ret = new StringBuilder();

			using (XmlWriter writer = CreateXmlWriter(ret))
			{
				writer.WriteStartDocument();

				WriteDumpStorageCredentials(writer);

				writer.WriteEndDocument();
			}

			return ret.ToString();
		}

		public void SetFileDestination(string file)
		{
			m_file_destination = file;
		}

		/// <summary>
		/// Uses a fresh PmmCliParams that holds only the destination name, so this instance's
		/// storage settings are ignored and the root dir comes from pmm-ras. An unset destination
		/// throws code 1.
		/// </summary>
		public string GetDestinationFileSpecification()
		{
			PmmCliParams help = new PmmCliParams();
			help.SetXmlInfoFile(m_file_destination);

			return (help.GetDumpSpecification());
		}
	}
}
