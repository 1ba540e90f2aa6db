/*
 * Static helpers for a mail backup and restore console tool. They flatten account XML, read one
 * complete XML command from standard input, choose a mail provider from configuration, load
 * configuration and register log writers. Progress goes to standard output as UTF-8 lines of the
 * form "Type:name", followed by any detail lines. When m_FormatOutput is set, each report ends
 * with a line holding a single dot. InitLoggers adds a ProgressLogger that sends log entries back
 * through ReportError, ReportWarning and ReportStep. It also adds three file writers and renames
 * each old log file first. Set LogDirectory before InitLoggers, or the logs folder under the work
 * directory is used.
 */
using System;
using System.Configuration;
using System.Text;
using System.IO;
using System.Xml;
using System.Diagnostics;

using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ForeignMigratorEngineCore.Configuration;

using MailMsgMigrMng;
using ixvarel;

namespace PsaMailBackupRestoreCommon
{
    /// <summary>
    /// report prints each value's name as a prefix, so Step gives "Step:name", while None prints
    /// the name with no prefix.
    /// </summary>
    public enum ProgressTypes
    {
        None,
        TaskStart,
        TaskEnd,
        Step,
        Error,
        Warning,
        LogError
    }

    public class Utils
    {
        private const string c_platformConfigSection = "Platforms";
        /// <summary>
        /// Null means LogDirectory falls back to the default path.
        /// </summary>
        private static string m_logDirecrory;
        /// <summary>
        /// When true, every report ends with a "." line, and any detail line that is just "." is
        /// written as "..", so a reader can tell the two apart.
        /// </summary>
        public static bool m_FormatOutput  = false;

        /// <summary>
        /// Moves Domain attributes onto each Account. For example, &lt;Accounts&gt;&lt;Domain
        /// Name="d" StoredName="s"&gt;&lt;Account Name="a"
        /// Pwd="p"/&gt;&lt;/Domain&gt;&lt;/Accounts&gt; becomes &lt;Accounts&gt;&lt;Account
        /// Name="a" Pwd="p" Domain="d" StoredDomain="s"/&gt;&lt;/Accounts&gt;. Elements outside an
        /// Accounts element are ignored.
        /// </summary>
        public static string ConvertAccountInfo(string accountInfo)
        {                       
            if (accountInfo == null)
            {
                throw new ArgumentNullException("accountInfo");
            }			

			StringReader sIn = new StringReader(accountInfo);
			XmlTextReader x_in = new XmlTextReader(sIn);
			// With no resolver, the reader does not fetch external resources that the input refers
			// to.
			x_in.XmlResolver = null;

			StringWriter sOut = new StringWriter();
			XmlTextWriter x_out = new XmlTextWriter(sOut);
			x_out.WriteStartDocument();
			x_out.WriteStartElement("Accounts");
			

			string domainName = null;
			string domainStoreName = null;
			bool AccountsStart = false;
			while (x_in.Read())				
			{				
				if (x_in.NodeType == XmlNodeType.Element)				
				{						
					// Only elements after an opening Accounts element are handled, and earlier
					// elements are skipped.
					if (AccountsStart)
					{
						if (x_in.Name == "Domain")
						{
							domainName = x_in.GetAttribute("Name");
							domainStoreName = x_in.GetAttribute("StoredName");
						}
						else if (x_in.Name == "Account" && domainName != null)
						{
							x_out.WriteStartElement("Account");
							x_out.WriteAttributeString("Name", x_in.GetAttribute("Name"));
							x_out.WriteAttributeString("Pwd", x_in.GetAttribute("Pwd"));
							x_out.WriteAttributeString("Domain", domainName);
							// GetAttribute returns null when StoredName is missing, so
							// StoredDomain is written only if the source Domain had it.
							if (domainStoreName != null)
							{
								x_out.WriteAttributeString("StoredDomain", domainStoreName);
							}
							x_out.WriteEndElement();
						}
					} 
					else if (x_in.Name == "Accounts")	
					{
						AccountsStart = true;
					}
				}
				else if (x_in.NodeType == XmlNodeType.EndElement)
				{						
					// Clearing the domain at its end element stops later Accounts from inheriting
					// it.
					if (x_in.Name == "Domain")
					{	
						domainName = null;
						domainStoreName = null;
					}
					if (x_in.Name == "Accounts")
					{
						AccountsStart = false;
					}
				}
			}

			// Closes the root Accounts element opened before the loop.
			x_out.WriteEndElement();
			x_out.WriteEndDocument();
			x_out.Flush();

			x_out.Close();
            // The result starts with an XML declaration, and because a StringWriter reports
            // UTF-16, that declaration says utf-16.
            return sOut.ToString();
        }
        /// <summary>
        /// Joins trimmed console lines with no separator until the text parses as a whole document.
        /// For example, "&lt;Cmd&gt;", then "&lt;A/&gt;", then "&lt;/Cmd&gt;" finishes after the
        /// third line, when the first and last element names are both Cmd.
        /// </summary>
        public static string ReadXmlFromConsole()
        {
            string command = string.Empty;
            bool parceComplete = false;
            while (!parceComplete)
            {
                string line = Console.ReadLine().Trim();

                command += line;

                try
                {
                    StringReader sIn = new StringReader(command);
                    XmlTextReader x_in = new XmlTextReader(sIn);
                    x_in.XmlResolver = null;

                    string first = null;
                    string last = null;
                    while (x_in.Read())
                    {
                        if (x_in.NodeType == XmlNodeType.Element)
                        {
                            if (first == null)
                                first = x_in.Name;

                            last = x_in.Name;
                        }

                        if (x_in.NodeType == XmlNodeType.EndElement)
                        {
                            last = x_in.Name;
                        }
                    }

                    // A lone empty element such as "<Cmd/>" also completes at once, because first
                    // equals last.
                    parceComplete = first != null && first == last;

                }
                catch (Exception exception)
                {
                    // Incomplete XML makes the reader throw, and the loop goes on to read the next
                    // line.
                    MailLogger.IgnoreError(exception);

                }
            }
            return command;
        }

        /// <summary>
        /// Compares the configured mail server name case-insensitively to pick a provider id. An
        /// unknown or missing name logs an error and returns an empty string.
        /// </summary>
        public static string GetMailProviderInfoFromZalnotor()
        {              
            string result = string.Empty;

            string mailServerName = MigratorConfig.GetSubKeyValue(@"Packages\mailserver", "") as string;
            if (mailServerName != null)
            {
                MailLogger.Debug("Zalnotor default mail server = " + mailServerName);
                if (String.Compare(mailServerName, "mailenable", true) == 0)
                {
                    result = "MailEnable";
                }
                else if (String.Compare(mailServerName, "smartermail", true) == 0)
                {
                    // The version comes from running mailmng with --get-product-version. Output
                    // "16.3" is below 100.0, so it gives SmarterMail, while 100.0 or higher gives
                    // IMAP4. Output that Version cannot parse throws.
                    Version smartermail_version = new Version(ExecUtils.execUtil(Path.Combine(Config.ZalnotorBinDir , "mailmng"), "--get-product-version"));
                    if (smartermail_version < new Version(100, 0))
                        result = "SmarterMail";
                    else
                        result = "IMAP4";
                }
                else if (String.Compare(mailServerName, "smartermail_remote", true)  == 0)
                {
                    result = "SmarterMail Remote";
                }
                else if (String.Compare(mailServerName, "merak", true) == 0)
                {
                    result = "MerakMailServer";
                }
                else
                {
                    MailLogger.Error("Unknown mail server", mailServerName);                   
                }
            }
            else
            {             
                MailLogger.Error("Can not get Zalnotor dafult mail server");
            }
            return result;
        }

        public static void SetMailProviderInfoFromZalnotor(string ProviderIdString)
        {                       
            MailLogger.Info(string.Format("Select mail provider '{0}' from Zalnotor", ProviderIdString ));
            string[] ParamNames = null;
            string[] ParamValues = null;

            // The provider is chosen by its id alone, with null arrays for parameter names and
            // values.
            MailMigratorMng.SetMailProviderParameters(ProviderIdString, ParamNames, ParamValues);
        }

        public static void LoadConfig()
        {
            // GetConfig's result is thrown away. The Platforms section is read first, then
            // migrator settings from one of its entries, then mail providers from the
            // application's base directory.
            ConfigurationSettings.GetConfig(c_platformConfigSection);
            MailMigratorConfig.ReadConfig(PlatformsConfig.GetConfig("{10FB3A3D-BBCC-4270-9B67-28024D279180}"));
            MailSrvProvider.LoadMailProviders(AppDomain.CurrentDomain.BaseDirectory, true);			           
		}

        public static string LogDirectory
        {
            get 
            {
                if (m_logDirecrory != null) 
                {
                    return m_logDirecrory;
                }
                else
                {
                    return Path.Combine(MigratorConfig.WorkDirectory, "logs");
                }
            }
            set { m_logDirecrory = value; }
        }


        /// <summary>
        /// If any step throws, writers already added stay registered, the rest are skipped, and no
        /// error is reported.
        /// </summary>
        public static void InitLoggers()
        {			
            try
            {
                //add logger to console
                AbstractLogWriter logWriter = new ProgressLogger("Progress");
                // Console progress goes first, so Debug entries never reach the console even
                // though the file writers may get them.
                Logger.AddLogWriter(logWriter);

                string logPath = LogDirectory;
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                //add tecnical logger to file
                string traceFilePath = Path.Combine(logPath, "PSAMail.tech.log");
                // Renames any existing file before the writer opens this path, so each run starts
                // a new file.
                savePreviousLogToAnotherFile(traceFilePath);

                logWriter = new TraceFileLogWriter("FileTrace", traceFilePath);
                Logger.AddLogWriter(logWriter);


                //add tecnical logger to file
                string traceXmlFilePath = Path.Combine(logPath, "PSAMail.tech.xml");
                savePreviousLogToAnotherFile(traceXmlFilePath);

                logWriter = new TraceXmlFileLogWriter("XmlFileTrace", traceXmlFilePath);
                Logger.AddLogWriter(logWriter);

                string logFilePath = Path.Combine(logPath, "PSAMail.log");
                savePreviousLogToAnotherFile(logFilePath);

                logWriter = new AdminFileLogWriter("FileAdmin", logFilePath);
                Logger.AddLogWriter(logWriter);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Renames an existing log to name_&lt;creation time as yyyy_MM_dd_HH&gt;[n].ext, where n
        /// is one more than the highest bracket number already used for that hour. For example,
        /// PSAMail.log becomes PSAMail_&lt;hour&gt;[3].log when [1] and [2] exist.
        /// </summary>
        private static void savePreviousLogToAnotherFile(string logPath)
        {
            if (File.Exists(logPath))
            {
                FileInfo fileInfo = new FileInfo(logPath);

                StringBuilder nameWithoutDateAndExt = new StringBuilder(Path.GetFileNameWithoutExtension(logPath));
                nameWithoutDateAndExt.Append('_');
                nameWithoutDateAndExt.Append(fileInfo.CreationTime.ToString("yyyy_MM_dd_HH"));

                // The pattern matches every file for the same creation hour, whatever its suffix.
                string[] files = Directory.GetFiles(Path.GetDirectoryName(logPath), nameWithoutDateAndExt.ToString() + "*");

                int begin;
                int end;
                int num;

                string fileName;

                int MaxNum = 0;
                foreach (string file in files)
                {
                    fileName = Path.GetFileName(file);
                    begin = fileName.IndexOf('[');
                    end = fileName.IndexOf(']');
                    // When a name has no brackets, IndexOf returns -1 and Substring throws.
                    // Brackets around non-digits make Parse throw. The empty catch skips both
                    // cases.
                    try
                    {
                        num = int.Parse(fileName.Substring(begin + 1, end - begin - 1));
                        if (MaxNum < num)
                            MaxNum = num;

                    }
                    catch 
                    {
                    }
                }

                nameWithoutDateAndExt = new StringBuilder(Path.Combine(Path.GetDirectoryName(logPath), nameWithoutDateAndExt.ToString()));
                // With no numbered file yet, MaxNum stays 0 and the suffix is [1].
                nameWithoutDateAndExt.AppendFormat("[{0}]", (MaxNum + 1));
                nameWithoutDateAndExt.Append(fileInfo.Extension);

                fileInfo.MoveTo(nameWithoutDateAndExt.ToString());
            }

        }

        /// <summary>
        /// Writes UTF-8 bytes straight to standard output, ignoring Console's encoding, and ends
        /// each piece with "\n". Splitting on both '\r' and '\n' turns "a\r\nb" into "a", "" and
        /// "b", which adds an empty line. Write errors are silently dropped.
        /// </summary>
        private static void consoleWriteUT8(string str)
        {
            try
            {
                UTF8Encoding enc = new UTF8Encoding();                
                using (Stream consoleWrite = Console.OpenStandardOutput())
                {
                    foreach (string line in str.Split('\n', '\r'))
                    {
                        byte[] buffer;
                        // Doubles a lone "." so it is not taken for the end-of-report line.
                        if (m_FormatOutput && line == ".")
                        {
                            buffer = enc.GetBytes("..\n");
                        }
                        else
                        {
                            buffer = enc.GetBytes(line + "\n");
                        }
                        consoleWrite.Write(buffer, 0, buffer.Length);
                    }
                }
            }
            catch 
            { 
            }
        }

        /// <summary>
        /// StartTast and the other public Report methods each fix one ProgressTypes prefix. Task
        /// start, task end and None send no details.
        /// </summary>
        public static void StartTast(string name)
        {
            report(ProgressTypes.TaskStart, name, null);
        }

        public static void EndTast(string name)
        {         
            report(ProgressTypes.TaskEnd, name, null);
        }

        public static void ReportError(string name, string Details)
        {
            report(ProgressTypes.Error, name, Details);
        }
        public static void ReportLogError(string name, string Details)
        {
            report(ProgressTypes.LogError, name, Details);
        }

        public static void ReportWarning(string name, string Details)
        {
            report(ProgressTypes.Warning, name, Details);
        }

        public static void ReportStep(string name, string Details)
        {
            report(ProgressTypes.Step, name, Details);
        }

        public static void ReportNone(string name)
        {
            report(ProgressTypes.None, name, null);
        }

        /// <summary>
        /// ReportStep("Copy", "x") prints "Step:Copy", then "x", then "." when m_FormatOutput is
        /// set.
        /// </summary>
        private static void report(ProgressTypes progressType, string name, string Details)
        {
            if (progressType == ProgressTypes.None)
            {
                consoleWriteUT8(name);
            }
            else
            {
                consoleWriteUT8(string.Format("{0}:{1}", progressType, name));
            }

            // Null details add no lines, but an empty string still writes one empty line.
            if (Details != null)
            {
                consoleWriteUT8(Details);
            }
            if (m_FormatOutput)
            {
                // Goes through Console's own writer, not the raw UTF-8 stream. The lone dot marks
                // where this report ends.
                Console.WriteLine(".");
            }
        }
    }
}
