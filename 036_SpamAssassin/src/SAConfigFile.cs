/*
 * Reads and rewrites a SpamAssassin-style preferences file and keeps the lines it does not manage.
 * readFile passes each line to readLine, which fills the public lists and string fields. Callers
 * then change those fields and call saveFile. saveFile sends each existing line through
 * processLine, which keeps unmanaged lines as they are, rewrites or drops managed ones, and
 * removes from the object whatever it has already written. postProcessFile then appends only the
 * values still pending. Saving uses up state: required_hits and any list entries already in the
 * file are cleared, so a second save of the same object gives different output.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using PSA;
using PSA.mailmng;
using psaobsolete;
using MailProviderProxy;
using psacommon;

namespace SpamAssassin
{
	public class SAConfigFile
	{
		/// <summary>
		/// Each entry is one token from a directive line, stored without the directive name.
		/// readLine skips empty tokens and duplicates.
		/// </summary>
		public StringCollection whitelist     = new StringCollection();
		public StringCollection unwhitelist   = new StringCollection();
		public StringCollection blacklist     = new StringCollection();
		public StringCollection unblacklist   = new StringCollection();
		public StringCollection languages	 = new StringCollection();
		public StringCollection locales		 = new StringCollection();
		public StringCollection trustedNetworks = new StringCollection();

		/// <summary>
		/// These hold the raw text found in the file. required_hits is the first non-empty token
		/// after required_hits or required_score, and only callers parse it as a number.
		/// </summary>
		public string required_hits = null;
		public string required_hits_key = null;
		/// <summary>
		/// rewrite_subject is "1" after a rewrite_header subject line is read. Otherwise it holds
		/// the text after a legacy rewrite_subject key. subject_tag holds the tag text.
		/// </summary>
		public string rewrite_subject = null;
		public string subject_tag = null;
		/// <summary>
		/// Holds the report template lines joined with CRLF. An empty string means the template was
		/// cleared and has no lines. Null means no template was read.
		/// </summary>
		public string report = null;
		/// <summary>
		/// Stores the whole score RDNS_NONE line as it stands, so postProcessFile can write it back
		/// unchanged.
		/// </summary>
		public string score_rnds_none = null;

		/// <summary>
		/// Keeps only those tokens of an existing list line that are still in the list, and removes
		/// each one from the list so postProcessFile does not append it again. Example: the file
		/// line "whitelist_from a b" with whitelist {b, c} returns "whitelist_from b" and leaves
		/// {c}. If no token survives, the result is null and the line is dropped.
		/// </summary>
		protected string processListLine(string[] args, StringCollection list)
		{
			string argText = "";
			for (int i = 1; i < args.Length; i++)
			{
				if ((args[i].Length != 0) && list.Contains(args[i]))
				{
					argText += args[i] + " ";
					list.Remove(args[i]);
				}
			}

			if (argText.Length != 0)
				return args[0] + " " + argText.TrimEnd();
			else
				return null;
		}

		/// <summary>
		/// Joins the entries after the directive name with single spaces. It returns null for an
		/// empty list, so the caller writes nothing.
		/// </summary>
		protected string makeListLine(string listName, StringCollection list)
		{
			if (list.Count == 0)
				return null;

			string result = listName;
			foreach (string s in list)
			{
				result += " " + s;
			}
			return result;
		}

		/// <summary>
		/// Maps one existing line to its replacement during saveFile. Null drops the line, and
		/// returning the line unchanged keeps it. An empty or whitespace-only line splits to a
		/// single empty token and falls to the default case.
		/// </summary>
		protected string processLine(string line)
		{
			// Split() with no separators splits on whitespace, so runs of spaces produce empty
			// tokens, which the list handlers skip.
			string[] args = line.Trim().Split();

			if (args.Length == 0)
				return line;

			switch (args[0])
			{
				case "required_score":
				case "required_hits":
					// Only the first threshold line is rewritten with the new value, and it keeps
					// its original key. Clearing the field makes any later duplicates drop and
					// stops postProcessFile from appending another one. If the field is already
					// null, the line is removed.
					string rh = required_hits;
					required_hits = null;
					return ((rh == null) ? null : args[0] + " " + rh);


				case "whitelist_from":
					return processListLine(args, whitelist);

				case "unwhitelist_from":
					return processListLine(args, unwhitelist);

				case "blacklist_from":
					return processListLine(args, blacklist);

				case "unblacklist_from":
					return processListLine(args, unblacklist);

				// This key and the similar ones below are dropped here because postProcessFile
				// writes them again from the fields.
				case "rewrite_subject":
					return null;

				case "rewrite_header":
					if (args.Length >= 2 && args[1] == "subject")
					{
						// The subject rewrite replaces the first such line only when it is enabled
						// ("1"). Otherwise, or when either field is missing, the line is dropped.
						// Clearing both fields keeps postProcessFile from writing it a second
						// time.
						if (rewrite_subject != null && subject_tag != null)
						{
							string result = null;
							if (rewrite_subject == "1")
							{
								result = args[0] + " " + args[1] + " " + subject_tag;

								rewrite_subject = null;
								subject_tag = null;
							}
					
							return result;
						}
						else
							return null;
					}
					else
					{
						// Rewrites of other headers are not managed and are kept as they are.
						return line;
					}

				case "subject_tag":
					return null;

				case "ok_languages":
					return null;

				case "ok_locales":
					return null;

				case "trusted_networks":
				case "clear_trusted_networks":
					return null;

				case "report_charset":
				case "report_safe":
				case "clear_report_template":
					return null;

				case "report":
					return null;

				case "score":
					if (args.Length >= 2 && args[1] == "RDNS_NONE")
					{
						//rdns might be boolean(1/0), true/false or floatpoint
						score_rnds_none = line;
						return null;
					}
					return line;

				default:
					return line;
			}
		}

		/// <summary>
		/// Appends, after all kept lines, whatever processLine did not consume. Directives that
		/// processLine drops outright, such as languages, locales, trusted networks and the report,
		/// are written here in full on each save.
		/// </summary>
		protected void postProcessFile(StreamWriter fout)
		{
			if (required_hits != null)
				fout.WriteLine("required_hits " + required_hits);
			
			foreach (string s in whitelist)
				fout.WriteLine("whitelist_from " + s);
			foreach (string s in unwhitelist)
				fout.WriteLine("unwhitelist_from " + s);
			foreach (string s in blacklist)
				fout.WriteLine("blacklist_from " + s);
			foreach (string s in unblacklist)
				fout.WriteLine("unblacklist_from " + s);
			
			if (rewrite_subject == "1" && subject_tag != null)
				fout.WriteLine("rewrite_header subject " + subject_tag);

			string l;

			l = makeListLine("ok_languages", languages);
			if (l != null && l.Trim() != "ok_languages")
				fout.WriteLine(l);

			l = makeListLine("ok_locales", locales);
			if (l != null && l.Trim() != "ok_locales")
				fout.WriteLine(l);

			l = makeListLine("trusted_networks", trustedNetworks);
			if (l != null)
			{
				// clear_trusted_networks comes first so that the list which follows replaces any
				// earlier trusted_networks values instead of adding to them.
				fout.WriteLine("clear_trusted_networks");
				fout.WriteLine(l);
			}

			if (report != null && report.Length > 0)
			{
				fout.WriteLine("report_safe 1");
				fout.WriteLine("report_charset UTF-8");
				fout.WriteLine("clear_report_template");
				// Stored lines are joined with CRLF, so splitting on LF and trimming CR turns each
				// one back into a single report directive. Example: "Hi\r\nBye" gives "report Hi"
				// and "report Bye".
				char[] newLines = { '\r', '\n' };
				foreach (string s in report.Split('\n'))
				{
					fout.WriteLine("report " + s.TrimEnd(newLines));
				}
			}
			else
			{
				// Fix SPAM-37 - SA can't send report
				fout.WriteLine("report_safe 0");
			}

			if (score_rnds_none != null && score_rnds_none.Length > 0)
			{
				fout.WriteLine(score_rnds_none);
			}
			// we don't want to rdns but it might be stated somewhere in file, so we provide default value	
			else
			{
				fout.WriteLine("score RDNS_NONE 0");
			}

		}

		/// <summary>
		/// Parses one line into the fields. Keys not listed here, including score, are ignored
		/// while reading, so score_rnds_none is filled only during saveFile or by a caller.
		/// </summary>
		protected void readLine(string line)
		{
			int i;
			string[] args = line.Trim().Split();

			if (args.Length == 0)
				return;

			switch (args[0])
			{
				case "required_score":
				case "required_hits":
					i = 1;

					// Takes the first non-empty token and skips extra spaces. A key with no value
					// leaves the field unchanged.
					while (i < args.Length)
					{
						if (args[i].Length != 0)
						{
							required_hits = args[i];
							break;
						}
						i++;
					}
					break;

				case "whitelist_from":
					i = 1;

					while (i < args.Length)
					{
						if (args[i].Length != 0 && !whitelist.Contains(args[i]))
						{
							whitelist.Add(args[i]);
						}
						i++;
					}
					break;

				case "unwhitelist_from":
					i = 1;

					while (i < args.Length)
					{
						if (args[i].Length != 0 && !unwhitelist.Contains(args[i]))
						{
							unwhitelist.Add(args[i]);
						}
						i++;
					}
					break;

				case "blacklist_from":
					i = 1;

					while (i < args.Length)
					{
						if (args[i].Length != 0 && !blacklist.Contains(args[i]))
							blacklist.Add(args[i]);
						i++;
					}
					break;

				case "unblacklist_from":
					i = 1;

					while (i < args.Length)
					{
						if (args[i].Length != 0 && !unblacklist.Contains(args[i]))
							unblacklist.Add(args[i]);
						i++;
					}
					break;

				case "rewrite_subject":
					// Takes the text after the key and one separator character, which assumes the
					// key starts the line.
					rewrite_subject = line.Substring("rewrite_subject ".Length);
					break;

				case "rewrite_header":
					if (args.Length >= 2 && args[1] == "subject")
					{
						rewrite_subject = "1";
						// Adding 8 skips "subject" and the one character after it. For example,
						// "rewrite_header subject ***SPAM***" yields the tag "***SPAM***".
						subject_tag = line.Substring(line.IndexOf("subject") + 8);
					}
					break;

				case "subject_tag":
					subject_tag = line.Substring("subject_tag ".Length);
					break;

				case "ok_languages":
					i = 1;

					while (i < args.Length)
					{
						if (args[i].Length != 0 && !languages.Contains(args[i]))
							languages.Add(args[i]);
						i++;
					}
					break;

				case "ok_locales":
					i = 1;

					while (i < args.Length)
					{
						if (args[i].Length != 0 && !locales.Contains(args[i]))
							locales.Add(args[i]);
						i++;
					}
					break;

				case "trusted_networks":
					i = 1;

					while (i < args.Length)
					{
						if (args[i].Length != 0 && !trustedNetworks.Contains(args[i]))
							trustedNetworks.Add(args[i]);
						i++;
					}
					break;

				case "clear_report_template":
					// Resets the template, so the report lines that follow start a fresh text. It
					// also marks the template as present but empty.
					report = "";
					break;

				case "report":
					if (report == null)
						report = "";
					if (report.Length > 0)
						report += "\r\n";
					// A bare "report" line is an empty line of the text.
					report += line.Length > "report ".Length ? line.Substring("report ".Length) : "";
					break;
			}
		}

		/// <summary>
		/// Writes the new content to a temporary file first and then swaps it in. The old file is
		/// moved to a backup name, the temporary file is moved into place, and the backup is
		/// deleted. If the swap fails, the backup is moved back and the error is rethrown, and the
		/// outer handler then removes the temporary file. A missing file is created from the
		/// postProcessFile output alone.
		/// </summary>
		public void saveFile(string fileName)
		{
            bool isfileexists = LongPath.File.Exists(fileName);
            string tempFileName = FileUtils.CreateUniqueName(fileName, ".tmp");
			try
			{
				using (StreamWriter fout = LongPath.File.CreateText(tempFileName))
				{

					if (isfileexists)
					{
						using (StreamReader fin = LongPath.File.OpenText(fileName))
						{

							string line;
							while ((line = fin.ReadLine()) != null)
							{
								string newline = processLine(line);
								if (newline != null)
									fout.WriteLine(newline);
							}
						}
					}

					postProcessFile(fout);
				}

                string backupFileName = FileUtils.CreateUniqueName(fileName, ".bak");
                if (isfileexists)
				{
                    // Removes any leftover file with the backup name so the move has a free
                    // target.
                    LongPath.File.Delete(backupFileName);
                    LongPath.File.Move(fileName, backupFileName);
                }

				try
				{
                    LongPath.File.Move(tempFileName, fileName);
                    if (isfileexists)
                    {
                        LongPath.File.Delete(backupFileName);
                    }
				}
				catch
				{
					try
					{
                        if (isfileexists)
                        {
                            LongPath.File.Move(backupFileName, fileName);
                        }
					}
					catch
					{
					}
					throw;
				}
			}
			catch
			{
				try
				{
                    LongPath.File.Delete(tempFileName);
				}
				catch
				{}

				throw;
			}
		}

		/// <summary>
		/// Adds to the current fields rather than resetting them. Reading two files into one object
		/// therefore merges their lists, and later string values overwrite earlier ones.
		/// </summary>
		public void readFile(string fileName)
		{
            using (StreamReader fin = LongPath.File.OpenText(fileName))
			{
				string line;

				while ((line = fin.ReadLine()) != null)
					readLine(line);
			}
		}
    }
}
