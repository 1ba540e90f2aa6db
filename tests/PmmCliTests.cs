/*
 * Tests the pmmcli helper classes: PmmCliBackupParams turns a backup config file into a task
 * description, and PmmCliResponseParser reads error, task, status and conflict data from pmmcli
 * responses. BackupDescription builds a description from config text, and Objects lists that
 * description's objects as type:name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using pmm_back_compat_common;
using Xunit;

namespace Tests
{
	/// <summary>
	/// pmm_back_compat_common: the task descriptions it writes for pmmcli and the answers it reads.
	/// </summary>
	public class PmmCliTests
	{
		/// <summary>
		/// ParseConfigFile takes a path, so the config text is first written to a temporary file.
		/// </summary>
		static XElement BackupDescription(string config)
		{
			string file = Path.Combine(Programs.TempDir(), "backup.xml");
			File.WriteAllText(file, config);
			PmmCliBackupParams prms = new PmmCliBackupParams();
			prms.ParseConfigFile(file);
			return XElement.Parse(prms.GetBackupTaskDescription());
		}

		static string[] Objects(XElement description)
		{
			// An object without a name attribute gives an empty name part, as in server:.
			return description.Descendants("object-to-backup").Select(o => (string)o.Attribute("type") + ":" + (string)o.Attribute("name")).ToArray();
		}

		[Fact]
		public void ConfigFileSelectsItsObjectsAndStorage()
		{
			// The config holds the password as Base64 of UTF-16 bytes, and the description is
			// expected to carry it decoded.
			string password = Convert.ToBase64String(Encoding.Unicode.GetBytes("ftp secret"));
			XElement ftp = BackupDescription("<backup><settings save-on-local-drive=\"false\"/>" +
				"<ftp server-name=\"ftp.example.com\" server-base-dir=\"dumps\" login=\"bob\" password=\"" + password + "\" passive-mode=\"true\"/>" +
				"<domains><domain name=\"example.com\"/></domains><clients><client name=\"jdoe\"/></clients></backup>");
			// Clients come before domains in the description, even though the config lists domains
			// first.
			Assert.Equal(new[] { "client:jdoe", "domain:example.com" }, Objects(ftp));
			XElement storage = ftp.Element("dumps-storage-credentials");
			Assert.Equal("foreign-ftp", (string)storage.Attribute("storage-type"));
			Assert.Equal("true", (string)storage.Attribute("use-passive-ftp-mode"));
			Assert.Equal("ftp secret", (string)storage.Element("password"));
			Assert.Equal("ftp.example.com", (string)storage.Element("hostname"));

			// Without an ftp element the storage is local, with the folder of file-name as
			// root-dir; with no objects listed, the whole server is selected.
			XElement local = BackupDescription("<backup><settings file-name=\"dumps/info.xml\"/></backup>");
			Assert.Equal(new[] { "server:" }, Objects(local));
			Assert.Equal("local", (string)local.Element("dumps-storage-credentials").Attribute("storage-type"));
			Assert.Equal("dumps", (string)local.Element("dumps-storage-credentials").Element("root-dir"));
		}

		[Fact]
		public void AnswersGiveErrorTaskIdStatusAndConflicts()
		{
			PmmCliResponseParser error = new PmmCliResponseParser("<response><errcode>1001</errcode><errmsg>Dump not found</errmsg></response>");
			Assert.Equal("1001", error.GetErrorCode());
			Assert.Equal("Dump not found", error.GetErrorMsg());

			PmmCliResponseParser started = new PmmCliResponseParser("<response><data><task-id>17</task-id></data></response>");
			// A response without errcode gives null, and a response that holds only a task id is
			// not finished.
			Assert.Null(started.GetErrorCode());
			Assert.Equal("17", started.GetTaskId());
			Assert.False(started.IsFinishd());

			PmmCliResponseParser finished = new PmmCliResponseParser("<response><data><task-status><finished status=\"warnings\">" +
				"<object type=\"domain\" name=\"example.com\"><message code=\"5\"><text>mail skipped</text></message></object>" +
				"</finished></task-status></data></response>");
			Assert.True(finished.IsFinishd());
			// The expected text has platform newlines after its first two lines and bare \n after
			// the rest.
			Assert.Equal("Status: warnings\r\nMessages: \r\n  Messages of domain example.com:\n    Messasge (code 5): mail skipped\n".Replace("\r\n", Environment.NewLine), finished.GetFinishedMessage());

			PmmCliResponseParser conflicts = new PmmCliResponseParser("<response><data><restore-task-result>" +
				"<conflicts-description><conflict type=\"resource-usage\"/></conflicts-description>" +
				"<dump-overview session-id=\"s-42\"><domain name=\"example.com\"/></dump-overview></restore-task-result></data></response>");
			Assert.True(conflicts.HasRestoringConflicts());
			Assert.Equal("s-42", conflicts.GetSessionId());
			// The overview is the inner XML of the dump-overview element, as the parser serializes
			// it.
			Assert.Equal("<domain name=\"example.com\" />", conflicts.GetDumpOverview());
			// A response with no restore result reports no conflicts.
			Assert.False(started.HasRestoringConflicts());
		}
	}
}
