/*
 * Walks each selected hosting's content directories and checks that every file is owned by one of
 * the system users tied to its domain. Run gets the host list, looks up the allowed logins per
 * domain in the database, then recurses through the directories. CheckOwner reports each mismatch
 * and, unless ReadOnly is set, reassigns the file to the host's own user. Problems are tracked
 * through the shared noProblems field, which Run resets before each host, and progress and cancel
 * go through the parent SystemChecks form.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Windows.Forms;

using psaobsolete;
using psacommon;

namespace reconfigurator
{
	[ZalnotorCheck("Zalnotor Quotas","Validates Zalnotor system users' quotas.")]
	internal class ZalnotorOwneship: IZalnotorCheck {
		private SystemChecks parent;

		private ArrayList domainList;
		public ArrayList DomainList { get { return domainList;} set {domainList = value;}}
		private bool readOnly;
		/// <summary>
		/// Per-host result flag: Run sets it to true before each host and CheckOwner clears it on
		/// any mismatch.
		/// </summary>
		private bool noProblems = true;

		public ZalnotorOwneship(SystemChecks form)
		{
			parent = form;
		}

		public bool ReadOnly { get { return readOnly;} set {readOnly = value;}}

		/// <summary>
		/// Collects allowed logins for a domain: the hosting's system user, the first matching FTP
		/// user (only one row is read) and every web user's login. If no domain of that name
		/// exists, the returned array is empty, so every file will mismatch.
		/// </summary>
		string[] GetPossibleDomainOwners(string domain)
		{
			ArrayList owners = new ArrayList();
			using (PSAMySQLDatabase db = new PSAMySQLDatabase()) {
				PSAMySQLRecordSet record = db.query("select id from domains where name='"+db.escape(domain)+"'");
				if (record.next()) {
					//get admin
					PSAMySQLRecordSet subRecord = null;
					subRecord = db.query("SELECT su.login FROM `hosting` h, `sys_users` su WHERE h.sys_user_id=su.id AND h.dom_id="+db.escape(record[0]));
					if (subRecord.next()) owners.Add(subRecord[0]);

					//get ftp users
					subRecord = db.query("SELECT su.login FROM `hosting` h, `ftp_users` f, `sys_users` su WHERE h.dom_id = f.dom_id AND f.sys_user_id = su.id AND h.dom_id="+db.escape(record[0]));
					if (subRecord.next()) owners.Add(subRecord[0]);

					//web users
					subRecord = db.query("SELECT `sys_user_id` FROM `web_users` s WHERE dom_id = "+db.escape(record[0]));
					while (subRecord.next()) {
						PSAMySQLRecordSet subsubRecord = db.query("SELECT `login` FROM `sys_users` WHERE `id` = "+db.escape(subRecord[0]));
						if (subsubRecord.next()) owners.Add(subsubRecord[0]);
					}
				}
			}
			
			return (string[])owners.ToArray(typeof(string));
		}
		/// <summary>
		/// Matching is case-insensitive against the allowed logins; the first match returns before
		/// any change or message.
		/// </summary>
		void CheckOwner(string path, string[] possOwners, string defOwner)
		{
			parent.SubProgress(path);

			string owner = FileUtility.GetOwner(path);

			foreach (string possOwner in possOwners) {
				if (String.Compare(owner,possOwner,true)==0) return;
			}

			// The mismatch is reported and counted even when ReadOnly skips the ownership change.
			if (!ReadOnly) FileUtility.SetOwner(path,defOwner);

			parent.AddMessage(SystemChecks.MessageType.Exclamation,String.Format("{0}: check quota failed. Owner of file is {1}.",path,owner));
			noProblems = false;
		}

		/// <summary>
		/// Returns true only when the user canceled, which makes every caller stop at once.
		/// Subdirectories are scanned before files, and each call restarts the sub-progress bar
		/// with its own entry count. A path that does not exist is skipped.
		/// </summary>
		bool CheckDirectory(string path, string[] possOwners, string defOwner)
		{
			parent.Cursor = Cursors.Default;

			if (Directory.Exists(path))
			{
				string[] directories = Directory.GetDirectories(path);
				string[] files = Directory.GetFiles(path);
				parent.StartSubProgress(directories.Length+files.Length,true);
				// Pumps the UI message queue so the form stays responsive and a Cancel click can
				// set parent.Canceled.
				Application.DoEvents();

				foreach (string directory in directories)
				{
					if (CheckDirectory(Path.Combine(path, directory),possOwners,defOwner)) return true;
				}
				foreach (string file in files)
				{
					if (parent.Canceled) return true;
					CheckOwner(Path.Combine(path, file),possOwners,defOwner);
				}
			}
			return parent.Canceled;
		}

		public bool Run()
		{
			

			parent.Cursor = Cursors.WaitCursor;

			// Only entries of type HT_SITE and HT_WEBUSER are scanned below; any other type checks
			// nothing and is reported as passed.
			ArrayList hInfoList = SystemChecks.HostInfoList(domainList);

			parent.StartProgress(hInfoList.Count);
			
			int   TotalProcessed = 0;
			int   Progress = 0;
			int   TotalReports = hInfoList.Count;
			int   ReportsWhitProblem = 0;
			int   ReportsWhitNoProblem = 0;

			try
			{
				foreach (HostingInformation hInfo in hInfoList) {
					if (parent.Canceled) break;

					try {
						Log.Result("Check domain files ownersip: " + hInfo.Name);
					}  catch (Win32Exception) {}

					parent.Progress(++Progress);

					noProblems = true;
					try
					{

						parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Checking {0}...", hInfo.Name));

						bool canceled = false;
						string[] possOwners = null;
						switch (hInfo.Type)
						{
							case VHostsSecurity.HostingType.HT_SITE:
								possOwners = GetPossibleDomainOwners(hInfo.Name);
								// httpdocs is always scanned. anon_ftp and cgi-bin are scanned only
								// for VrtHst sites.
								canceled = CheckDirectory(Path.Combine(hInfo.Path, "httpdocs"),possOwners,hInfo.UserName);
								if (!canceled)
								{
									// HT_SITE entries are assumed to be DomainInformation, so the
									// cast would throw otherwise and land in the catch below.
									if (((DomainInformation)hInfo).VrtHst)
									{
										canceled = CheckDirectory(Path.Combine(hInfo.Path, "anon_ftp"),possOwners,hInfo.UserName);
										if (!canceled) canceled = CheckDirectory(Path.Combine(hInfo.Path, "cgi-bin"),possOwners,hInfo.UserName);
									}
								}
								break;
							case VHostsSecurity.HostingType.HT_WEBUSER:
								canceled = CheckDirectory(hInfo.Path,GetPossibleDomainOwners(((WebuserInformation)hInfo).DomainName),hInfo.UserName);
								break;
						}

						// Leaving here skips EndSubProgress and TotalProcessed for the canceled
						// host; the summary lines are still written.
						if (canceled) break;

						if (noProblems) 
						{
							parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Checking the {0} ownership passed successfully.", hInfo.Name));
							ReportsWhitNoProblem++;
						}
						else
						{
							if (!readOnly)
							{
									parent.AddMessage(SystemChecks.MessageType.Information,String.Format("Zalnotor Reconfigurator has found and fixed ownership problems on {0}.",hInfo.Name));
									ReportsWhitProblem++;
							} 
							else 
							{
									parent.AddMessage(SystemChecks.MessageType.Information,String.Format("Zalnotor Reconfigurator has found ownership problems on {0}.",hInfo.Name));
									ReportsWhitProblem++;

							}
						}

						TotalProcessed++;
					}
					catch(Exception ex)
					{
						try {
							Reconfigurator.AddToLog(ex.ToString(), EventLogEntryType.Error);
						} catch {}
						
						parent.AddMessage(SystemChecks.MessageType.Exclamation,ex.Message);
						parent.AddMessage(SystemChecks.MessageType.Information,String.Format("Zalnotor Reconfigurator has found ownership problems on {0}, but was unable to fix the permissions problems due to the errors shown above.",hInfo.Name));
						ReportsWhitProblem++;
					}

					parent.EndSubProgress();
				}
				// TotalReports is the size of the host list, not the number actually checked, so
				// it stays the same after a cancel.
				parent.AddMessage(SystemChecks.MessageType.Information,String.Format("Total checked: {0}.",TotalReports));
				parent.AddMessage(SystemChecks.MessageType.Information,String.Format("Without quota problems: {0}.",ReportsWhitNoProblem));
				parent.AddMessage(SystemChecks.MessageType.Information,String.Format("Quota problems detected: {0}.",ReportsWhitProblem));

				// For example, three hosts where one throws, one passes and one has mismatches
				// give TotalProcessed 2 and a true result; an empty list also returns true.
				return TotalProcessed > 0 || hInfoList.Count == 0;
			}	
			finally	
			{
				parent.EndProgress();
				parent.Cursor = Cursors.Default;		
			}
		}
	}
}
