/*
 * Backs up and restores a mailbox over IMAP4 by sending tagged commands and reading the server's
 * replies line by line on the connection that the base class manages. DoLogin resets the tag
 * counter and sends LOGIN unless the greeting is PREAUTH. Each later command raises m_commandID,
 * so readAnswers can collect lines until one starts with the current tag and then check that line
 * for OK. Backup lists the folders, then sets m_currentFolder to each one in turn and calls the
 * base implementation, so SELECT and FETCH address that folder. Restore reuses or renews the
 * login, finds or creates the target folder and sends the body as an APPEND literal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
    /// <summary>
    /// Реализация протокола IMAP 4 rev1 http://tools.ietf.org/html/rfc2060
    /// </summary>
    public sealed class IMAP4MailSrvBackupProvider : TCPMailSrvBackupProvider
    {

        /// <summary>
        /// Folder names as returned by LIST, with the hierarchy delimiter replaced by the
        /// "&lt;?FolderDelimiter?&gt;" token; null means not loaded, and DoRestoreMessage resets it
        /// to null after creating a folder so the list is reloaded.
        /// </summary>
        private List<string> m_folders = null;
        /// <summary>
        /// Tag counter; DoLogin sets it to 1 and every send raises it before building the tag, so
        /// LOGIN goes out as ABCD_2.
        /// </summary>
        private int m_commandID = 0;
        /// <summary>
        /// Index into m_folders for the folder that SELECT, FETCH and APPEND use;
        /// getCurrentFolderName falls back to INBOX when it is out of range.
        /// </summary>
        private int m_currentFolder = 0;
        /// <summary>
        /// Hierarchy delimiter taken from the first LIST reply that carries a non-empty quoted one;
        /// stays empty when none is found.
        /// </summary>
        private string m_folderDelimiter = null;
        private const string A_OK = "* OK";
        private const string A_PREAUTH = "* PREAUTH";
        /// <summary>
        /// Matched after checkAnswer strips all spaces, so it directly follows the tag, as in
        /// "ABCD_3OK".
        /// </summary>
        private const string A_OK1 = "OK";
        /// <summary>
        /// Last unexpected line read by checkGoAhead, so that a line repeated on every APPEND is
        /// logged only once.
        /// </summary>
        private string m_lastGoAhead = null;
        /// <summary>
        /// Account object of the last login made through tryLogin; compared by reference, and
        /// cleared after a failed restore to force a fresh login.
        /// </summary>
        private CMailAccount m_lastMailAccount = null;

        /// <summary>
        /// Defaults to localhost on port 143, the standard IMAP port.
        /// </summary>
        public IMAP4MailSrvBackupProvider()
            : base(MailSrvProviderFlags.mspfCanDumpAllMessages | MailSrvProviderFlags.mspfCanPutBackMessages | MailSrvProviderFlags.mspfIsMailBox | MailSrvProviderFlags.mspfCanPutBackFolders | MailSrvProviderFlags.mspfCanReportOnlyFolder, "localhost", 143)
        {
        }


        #region Implementation of TCPMailSrvBackupProvider ========================================================================================================

        public override string IdString { get { return "IMAP4"; } }
        public override bool Available { get { return true; } }

        public override int Priotity { get { return 16; } }
        /// <summary>
        /// Accepts the greeting if it starts with "* OK" or "* PREAUTH" and stores the rest,
        /// trimmed, as the version string; for example "* OK IMAP4rev1 ready" gives "IMAP4rev1
        /// ready". Any other greeting returns false.
        /// </summary>
        protected override bool GetInstalled(string ServerAnswer)
        {
            if (ServerAnswer.StartsWith(A_OK))
            {
                m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();
                return true;
            }
            else if (ServerAnswer.StartsWith(A_PREAUTH))
            {
                m_VersionString = ServerAnswer.Substring(A_PREAUTH.Length, ServerAnswer.Length - A_PREAUTH.Length).Trim();
                return true;
            }
            else
                return false;
        }

        private bool isPreauthString(string ServerAnswer)
        {
            return ServerAnswer.StartsWith(A_PREAUTH);
        }

        protected override void DoLogin(CMailAccount MailAccount)
        {
            // The folder cache and index are reset so that a new session never reuses folders from
            // an earlier one.
            m_folders = null;
            m_currentFolder = 0;
            m_commandID = 1;
            base.DoLogin(MailAccount);

            string greetings = ReadLine();
            // Если сервер уже авторизовал сессию (PREAUTH), то пропускаем login
            if (!isPreauthString(greetings))
            {
                EmptyReciveBuffer();
                // The second string is the log record, which masks the password while the real
                // command carries it quoted.
                sendCommandWithAlternativeLog(string.Format("LOGIN {0} {1}", quoteString(MailAccount.UserNameWithDomain), quoteString(MailAccount.UserPassword)), string.Format("LOGIN {0} {1}", quoteString(MailAccount.UserNameWithDomain), "*****"));
                readAnswers("Login failed");
            }
        }

        /// <summary>
        /// Формирует строку IMAP в кавычках
        /// </summary>
        private static string quoteString(string value)
        {
            if (value == null)
                value = string.Empty;
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; CR and LF are dropped. For example, a"b\c becomes
            // "a\"b\\c".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"";
        }

        /// <summary>
        /// Загружает список папок от IMAP сервера
        /// </summary>
        /// <returns>Список папок</returns>
        public List<string> loadFolders(CMailAccount MailAccount)
        {
            // Logs in or checks the existing session before listing.
            tryLogin(MailAccount);
            return loadFolders();
        }

        /// <summary>
        /// Загружает список папок от IMAP сервера.
        /// Аккаунт должен быть залогинен перед вызовом этой функции!
        /// </summary>
        /// <returns>Список папок</returns>
        private List<string> loadFolders()
        {
            List<string> lst = new List<string>();
            // Lists every mailbox below the root; the replies arrive as untagged "* LIST" lines
            // followed by the tagged status line.
            sendCommand("LIST \"\" *");

            string[] Answers = readAnswers("Get folders list failed!");

            m_folderDelimiter = string.Empty;

            for (int i = 0; i < Answers.Length; i++)
            {
                if (Answers[i].StartsWith("* LIST"))
                {
                    bool innerSeporator = false;
                    string line = Answers[i].Trim();
                    int index = line.Length - 1;
                    // Scans back from the end to find where the mailbox name starts. For `* LIST
                    // (\HasNoChildren) "/" "My Folder"`, the closing quote at the last position
                    // sets innerSeporator, so the inner space is skipped. The opening quote then
                    // moves index to the space before it, and folder becomes "My Folder" with its
                    // quotes. For an unquoted name such as INBOX, the scan stops at the first
                    // space.
                    for (; index >= 0; index--)
                    {
                        if (line[index] == '"')
                        {
                            if (index == line.Length - 1)
                                innerSeporator = true;
                            else
                            {
                                index--;
                                break;
                            }
                        }
                        if ((line[index] == ' ') && (!innerSeporator))
                            break;
                    }
                    string folder = line.Substring(index + 1, line.Length - index - 1);

                    if (m_folderDelimiter == string.Empty)
                    {
                        // Walks back from the space before the name and collects the characters
                        // between the next pair of quotes. With `"/"` the delimiter is "/"; with
                        // NIL no quotes are found and del stays empty.
                        string del = string.Empty;
                        innerSeporator = false;
                        for (int j = index; j >= 0; j--)
                        {
                            if (line[j] == '"')
                            {
                                if (innerSeporator)
                                    break;
                                innerSeporator = true;
                            }
                            else if (innerSeporator)
                                del = line[j] + del;
                        }
                        if (del != string.Empty)
                            m_folderDelimiter = del;
                    }

                    // The \Noselect search covers only the first index characters, that is the
                    // flags and delimiter part, so text inside a folder name is not matched;
                    // non-selectable folders are skipped.
                    if (line.IndexOf("\\Noselect", 0, index, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        if (m_folderDelimiter != string.Empty)
                            folder = folder.Replace(m_folderDelimiter, "<?FolderDelimiter?>");
                        lst.Add(ForeignMigratorCore.Parser.UnQuoteString(folder));
                    }
                }
            }
            // If the server listed nothing selectable, INBOX is still returned so backup has at
            // least one folder.
            if (lst.Count == 0)
                lst.Add("INBOX");//при условии что мы подключились к почтовому ящику - у каждого должен быть INBOX.
            return lst;
        }

        private void sendCommandWithAlternativeLog(string Command, string LogRecord)
        {
            // Same tagging as sendCommand; only the text written to the log differs.
            m_commandID++;
            SendLineWithAlternativeLog(currentCommand() + " " + Command, currentCommand() + " " + LogRecord);
        }

        /// <summary>
        /// Посылает команду IMAP серверу "COMMANDNUMER Command\r\"
        /// </summary>
        /// <param name="Command">Команда</param>
        private void sendCommand(string Command)
        {
            m_commandID++;
            SendLine(currentCommand() + " " + Command);
        }

        private string currentCommand()
        {
            // Tag text for the current command, for example ABCD_5 after four increments from 1.
            return string.Format("ABCD_{0}", m_commandID);
        }

        /// <summary>
        /// Функция проверяет, пришло ли от сервера приглашение на передачу данных
        /// </summary>
        private void checkGoAhead()
        {
            try
            {
                string line = ReadLine().Trim();
                // The continuation reply is matched by its text only. A tagged reply to the
                // current command is checked and raises an error; any other line, or a timeout,
                // is logged once and the literal is sent anyway, so a server that replies with a
                // plain "+" still receives the data.
                if (line.StartsWith("+ go ahead"))
                    return;
                // A tagged reply that is not OK makes checkAnswer throw with the APPEND message; a
                // tagged OK falls through and is only logged.
                if (line.StartsWith(currentCommand() + " "))
                    checkAnswer(line, true, "Append message rejected");
                if ((m_lastGoAhead == null) || (m_lastGoAhead != line))
                {
                    m_lastGoAhead = line;
                    MailLogger.Debug("Go ahead answer", line);
                }
            }
            catch (MailSrvProviderTimeOutException)
            { MailLogger.Debug("Go ahead answer timeout!"); }
        }

        /// <summary>
        /// Получить ответы на текущую команду, последний из которых должен содержать Ok
        /// </summary>
        /// <param name="InfoMsg">Сообщение об ошибке</param>
        /// <returns>Массив записей от сервера</returns>
        private string[] readAnswers(string InfoMsg)
        {
            // Collects every line, including the tagged one as the last element, then lets
            // checkAnswer throw with InfoMsg unless that line is OK.
            List<string> lst = new List<string>();
            string cmd = currentCommand();
            string cmdOk = cmd + " OK";
            string ans;

            do
            {
                ans = ReadLine();
                lst.Add(ans);
            }
            while (!ans.StartsWith(cmd));
            checkAnswer(ans, true, InfoMsg);
            return lst.ToArray();
        }

        /// <summary>
        /// Проверяет ответ на формат "XXXX OK"
        /// </summary>
        /// <param name="ServerAnswer">Ответ сервера</param>
        /// <param name="RaiseError">Создавать ли исключения</param>
        /// <param name="InfoMsg">Дополнительная информация для исключения</param>
        /// <returns>true - если Ok, иначе - false</returns>
        private bool checkAnswer(byte[] ServerAnswer, bool RaiseError, string InfoMsg)
        {
            // Decodes the raw line as ASCII so a FETCH end line can be checked like a text reply.
            return checkAnswer((new string(Encoding.ASCII.GetChars(ServerAnswer))), RaiseError, InfoMsg);
        }

        private bool checkAnswer(string ServerAnswer, bool RaiseError, string InfoMsg)
        {
            // Spaces are removed before matching, so "ABCD_3 OK done" becomes "ABCD_3OKdone" and
            // matches "ABCD_3OK", while NO or BAD fail; the exception text is prefixed with
            // InfoMsg when one is given.
            string answer = ServerAnswer.Replace(" ", string.Empty);
            string pattern = currentCommand() + A_OK1;

            bool equal = answer.StartsWith(pattern);
            if (!equal && RaiseError)
            {
                if (InfoMsg != null) ServerAnswer = string.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);
                throw new MailSrvProviderServerException(ServerAnswer);
            }
            return equal;
        }

        /// <summary>
        /// True only when the line is strictly longer than the tag and starts with its ASCII bytes,
        /// so a line made of the bare tag does not count.
        /// </summary>
        private bool isAnswer(byte[] data)
        {
            byte[] answer = Encoding.ASCII.GetBytes(currentCommand());
            if (data.Length > answer.Length)
            {
                for (int ch = 0; ch < answer.Length; ch++)
                    if (data[ch] != answer[ch])
                        return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// With Native the stored name is converted back with the server delimiter for use in
        /// commands; without it the token form is returned, which is what backed-up messages
        /// record.
        /// </summary>
        private string getCurrentFolderName(bool Native)
        {
            if ((m_folders != null) && (m_currentFolder >= 0) && (m_currentFolder < m_folders.Count))
            {
                string name = m_folders[m_currentFolder];
                if (Native)
                    name = MailMessage.MakeFolderName(name, m_folderDelimiter);
                return name;
            }
            else
                return "INBOX";//при ошибках вусмерть - возвращаем inbox
        }

        protected override int DoGetMessagesCount()
        {
            MailLogger.Debug("Select folder " + getCurrentFolderName(false) + " native " + getCurrentFolderName(true));
            // Selects the folder by its server-side name; the reply carries the message count.
            sendCommand("SELECT " + quoteString(getCurrentFolderName(true)));
            try
            {
                // Logs a readable folder name by joining with backslashes and decoding as UTF-7; a
                // failure here is only logged at debug level so it never stops the SELECT.
                MailLogger.Info(Translator.Format("SELECT_IMAP_FOLDER", Encoding.UTF7.GetString(Encoding.ASCII.GetBytes(MailMessage.MakeFolderName(getCurrentFolderName(false), @"\"))), LoginAccount.UserName, DisplayName));
            }
            catch (Exception ex)
            {
                MailLogger.Debug("IMAP4MailClient::DoGetMessagesCount() UTF-7 encoding", ex.ToString());
            }

            string[] Answers = readAnswers("Select folder failed.");

            // Finds the untagged "* n EXISTS" line; for "* 42 EXISTS" the star becomes a space,
            // EXISTS is removed, and trimming leaves 42. Without such a line an exception is
            // thrown.
            for (int i = 0; i < Answers.Length; i++)
                if (Answers[i].IndexOf("EXISTS") > 0 && Answers[i][0] == '*')
                {
                    string Num = Answers[i].Replace('*', ' ');
                    Num = Num.Replace("EXISTS", string.Empty).Trim();
                    return int.Parse(Num);
                }
            throw new MailSrvProviderException("Can not determine message count");
        }


        protected override void DoReadMessages(CMailAccount MailAccount, MailBackupWriter Dumper)
        {
            // The folder list is reloaded on every backup run.
            m_folders = loadFolders();
            for (int i = 0; i < m_folders.Count; i++)
                MailLogger.Debug("Found folder " + m_folders[i]);

            int errors = 0;
            // Each folder is processed through the base implementation with m_currentFolder
            // pointing at it. Errors that CanCotinueWork allows are counted and the next folder is
            // tried; after all folders a single exception reports that some failed.
            for (m_currentFolder = 0; m_currentFolder < m_folders.Count; m_currentFolder++)
            {
                try
                {
                    base.DoReadMessages(MailAccount, Dumper);
                }
                catch (Exception ex)
                {
                    MailLogger.Warning("IMAP4MailSrvBackupProvider::DoReadMessages", ex.Message);
                    MailLogger.Debug("IMAP4MailSrvBackupProvider::DoReadMessages", ex.ToString());
                    if (!CanCotinueWork(ex))
                        throw;
                    else
                        errors += 1;
                }
            }
            if (errors > 0)
                throw new MailSrvProviderException(Translator.Format("ERR_LOADING_MESSAGES", LoginAccount.UserName, DisplayName));
        }

        protected override void DoReadMessage(int MessageNumber, CMailAccount MailAccount, MailBackupWriter dumper)
        {
            // MessageNumber is zero-based here, while IMAP sequence numbers start at 1.
            sendCommand(string.Format("FETCH {0} (UID FLAGS RFC822)", MessageNumber + 1));
            string cmd = currentCommand();
            string cmdOk = cmd + " OK";

            int line = 0;
            bool isMessageEnd = false;
            MemoryStream strm = new MemoryStream();
            int MessageLength = -1;
            int MessageSize = 0;
            string MessageUID = null;
            CIMAP4MailMessageFlags MessageFlags = 0;

            while (true)
            {
                line++;
                byte[] buf = ReadByteLine(false);

                // Only the first line, the untagged FETCH header, is parsed; it is never written
                // into the message stream.
                if (line == 1 && buf.Length > 0 && buf[0] == '*') // Start line
                {
                    try
                    {
                        string serverAnswer = new string(Encoding.ASCII.GetChars(buf));
                        // The UID is taken only when found after position 0; the word UID and the
                        // following spaces are skipped, and characters are read up to the next
                        // space. For "* 3 FETCH (UID 1507 FLAGS (\Seen) RFC822 {2345}" this gives
                        // 1507.
                        int indx = serverAnswer.IndexOf("UID", 0, serverAnswer.Length);
                        if (indx > 0)
                        {
                            // uid is here
                            MessageUID = string.Empty;
                            while (indx < serverAnswer.Length && serverAnswer[indx] != ' ')
                                indx++;
                            while (indx < serverAnswer.Length && serverAnswer[indx] == ' ')
                                indx++;
                            while (indx < serverAnswer.Length && serverAnswer[indx] != ' ')
                                MessageUID += serverAnswer[indx++];
                            MailLogger.Debug("Message UID=" + MessageUID);
                        }
                        // The text passed on starts at '(' and stops before ')', so the example
                        // above yields "(\Seen".
                        indx = serverAnswer.IndexOf("FLAGS", 0, serverAnswer.Length);
                        if (indx >= 0)
                        {
                            while (indx < serverAnswer.Length && serverAnswer[indx] != '(')
                                indx++;
                            int begFlags = indx;
                            while (indx < serverAnswer.Length && serverAnswer[indx] != ')')
                                indx++;
                            if (serverAnswer[indx] == ')' && begFlags < indx)
                            {
                                MessageFlags = MailMessage.GetMailMessageFlagsFromString(serverAnswer.Substring(begFlags, indx - begFlags));
                            }
                            MailLogger.Debug("Message Flags=" + MessageFlags.ToString());
                        }
                        // Adding 6 skips the letters of RFC822 itself; the first run of digits
                        // after it is the literal size, so "{2345}" gives 2345. BODY is searched
                        // when RFC822 is absent. Any parse error is only logged, and MessageLength
                        // stays -1.
                        indx = serverAnswer.IndexOf("RFC822", 0, serverAnswer.Length);
                        if (indx < 0)
                        {
                            indx = serverAnswer.IndexOf("BODY", 0, serverAnswer.Length);
                        }
                        else
                            indx += 6;

                        if (indx > 0)
                        {
                            // message length is here
                            string slen = string.Empty;
                            bool first = false;
                            for (; indx < serverAnswer.Length; indx++)
                            {
                                if (char.IsNumber(serverAnswer, indx))
                                {
                                    first = true;
                                    slen += serverAnswer[indx];
                                }
                                else if (first)
                                {
                                    MessageLength = int.Parse(slen);
                                    MailLogger.Debug("Message Len=" + MessageLength.ToString());
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MailLogger.Debug("Get message length failed", ex.Message);
                    }

                    MailLogger.Debug("Start row skipped");
                    continue; // Skip start line
                }

                // The previous line ended with ')' followed by two bytes and may have closed the
                // literal. If the size is unknown or already reached and this line starts with the
                // tag, the fetch is complete; otherwise the flag is cleared and the line is
                // treated as body data.
                if (isMessageEnd)
                {
                    if ((MessageLength < 0) || (MessageSize >= MessageLength))
                    {
                        if (isAnswer(buf)) // End line and Ok
                        {
                            MailLogger.Debug("End row found. Check for Ok");
                            // Проверка наличия Ok
                            checkAnswer(buf, true, "Fetch message failed");
                            MailLogger.Debug("Ok answered");

                            // Удаляем байты )\r\n
                            strm.SetLength(strm.Length - 3);
                            MailMessage mail = new MailMessage(MessageUID);
                            mail.SetFolderName(getCurrentFolderName(false));
                            mail.MailMessageFlags = MessageFlags;
                            // The stream is rewound so the writer saves the body from its start.
                            strm.Position = 0;
                            mail.BodyPath = dumper.SaveMailMessageBodyFromStream(MailAccount, strm);
                            MailLogger.Debug("Dump message");
                            dumper.DumpMessage(mail);
                            MailLogger.Debug("Dump message Ok");
                            break;
                        }
                    }
                    isMessageEnd = false;
                }

                // This test runs after the end check and before the write, so the closing ')' line
                // is stored and trimmed only once the tagged line confirms the end.
                if (buf.Length >= 3 && buf[buf.Length - 3] == ')')
                    isMessageEnd = true;

                strm.Write(buf, 0, buf.Length);
                MessageSize += buf.Length;
            }
        }

        private int findFolder(string folderName)
        {
            // Quotes are removed before a case-insensitive comparison with the stored names; -1
            // means not found or no list loaded.
            if (folderName == null)
                throw new ArgumentNullException("folderName");
            folderName = ForeignMigratorCore.Parser.UnQuoteString(folderName);
            if ((m_folders == null) || (m_folders.Count == 0))
                return -1;
            for (int i = 0; i < m_folders.Count; i++)
                if (string.Compare(m_folders[i], folderName, true) == 0)
                    return i;
            return -1;
        }

        private void tryLogin(CMailAccount MailAccount)
        {
            // A new login is made for a different account object or a lost connection. Otherwise
            // the session is probed with NOOP, and any failure there is logged and answered with a
            // new login.
            if ((m_lastMailAccount == null) || (m_lastMailAccount != MailAccount) || !Connected)
            {
                Login(MailAccount);
                m_lastMailAccount = MailAccount;
            }
            else
            {
                try
                {
                    sendCommand(@"NOOP");
                    readAnswers("Noop failed!");
                }
                catch (Exception ex)
                {
                    MailLogger.IgnoreError(ex);
                    Login(MailAccount);
                    m_lastMailAccount = MailAccount;
                }
            }
        }

        /// <summary>
        /// Creates missing parents first by recursing on the name up to the last token. For
        /// "A&lt;?FolderDelimiter?&gt;B&lt;?FolderDelimiter?&gt;C" with delimiter "/", A is created
        /// if absent, then A/B, then A/B/C. Each created name is added to m_folders so later
        /// lookups find it, and wasCreated is true whenever this call sends CREATE.
        /// </summary>
        private int findOrCreateMapFolder(string imapFolder, out bool wasCreated)
        {
            wasCreated = false;
            int mbox = findFolder(imapFolder);
            if (mbox >= 0)
                return mbox;

            if (imapFolder.IndexOf("<?FolderDelimiter?>") >= 0)  // создать иерархию папок
                findOrCreateMapFolder(imapFolder.Substring(0, imapFolder.LastIndexOf("<?FolderDelimiter?>")), out wasCreated);

            // create a box
            wasCreated = true;
            sendCommand(string.Format(@"CREATE {0}", quoteString(MailMessage.MakeFolderName(imapFolder, m_folderDelimiter))));
            MailLogger.Debug("Try to create IMAP folder", MailMessage.MakeFolderName(imapFolder, m_folderDelimiter));
            readAnswers("Create folder failed.");
            m_folders.Add(imapFolder);
            return findFolder(imapFolder);
        }

        protected override void DoRestoreMessage(CMailAccount mailAccount, MailMessage mailMessage, MailBackupReader mailBackupReader)
        {
            bool wasCreated = false;

            tryLogin(mailAccount);
            try
            {
                // The folder list is loaded once and reused across restores until a folder is
                // created.
                if (m_folders == null)
                    m_folders = loadFolders();
                
                string folderName = "INBOX";
                string imapFlags = string.Empty;

                if (!string.IsNullOrEmpty(mailMessage.FolderName))
                    folderName = mailMessage.FolderName;

                imapFlags = mailMessage.MailMessageFlagsToString();

                try
                {
                    // If the folder cannot be found or created, the message goes to INBOX. When
                    // INBOX is not in the list, findFolder returns -1, and getCurrentFolderName
                    // still yields INBOX through its range check.
                    m_currentFolder = findOrCreateMapFolder(folderName, out wasCreated);
                }
                catch (Exception e)
                {
                    MailLogger.Warning(string.Format("Cannot create IMAP folder '{0}' [{1}].", folderName, e.Message));
                    folderName = "INBOX";
                    m_currentFolder = findFolder(folderName);
                }
                
                // Flags are wrapped with a trailing space, so \Seen becomes "(\Seen) " and the
                // literal size follows directly.
                if (imapFlags != string.Empty)
                    imapFlags = "(" + imapFlags + ") ";

                String body = mailBackupReader.GetMailMessageBodyAsString(mailMessage);
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);

                // The literal size {n} is the byte count of the UTF-8 encoded body that is then
                // sent; the flags part is either empty or "(flags) " with its trailing space.
                sendCommand(string.Format("APPEND {0} {1}{{{2}}}", quoteString(getCurrentFolderName(true)), imapFlags, bodyBytes.Length));
                // The body is sent only after the server's continuation or a tagged NO, which
                // throws.
                checkGoAhead();

                CRfc822Reader reader = new CRfc822Reader(bodyBytes);
                reader.BeginRead();
                byte[] buf = null;
                // The encoded body is sent line by line, and the final empty line ends the APPEND
                // command before its tagged reply is checked.
                while ((buf = reader.ReadByteLine(true, false, false)) != null)
                    SendBytes(buf);
                SendLine(string.Empty);

                readAnswers("Append message.");
            }
            catch (Exception)
            {
                // Any failure clears the saved account, so the next restore logs in again instead
                // of reusing a session in an unknown state.
                m_lastMailAccount = null;
                throw;
            }
            finally
            {
                // After a folder was created, the cache is dropped so the next restore reloads the
                // list from the server.
                if (wasCreated)
                    m_folders = null;
            }
        }

        #endregion

        #region Implementation of IMAP4 =================================================================================================================

        /// <summary>
        /// http://tools.ietf.org/html/rfc2060#section-6.3.1
        /// </summary>
        /// <param name="MailAccount"></param>
        /// <param name="Box"></param>
        public void SelectBox(CMailAccount MailAccount, string Box)
        {
            // Selects Box exactly as given, quoted, with no delimiter conversion, and throws
            // unless the tagged reply is OK.
            tryLogin(MailAccount);
            sendCommand(string.Format("SELECT {0}", quoteString(Box)));
            readAnswers(string.Format("Select \"{0}\" failed.", Box));
        }

        #endregion
    }
}
