/*
 * Manages scheduled disk-image backups from the command line. Main sends the first argument to one
 * of several handlers: list fixed-disk partitions as XML; create, update or delete a scheduler
 * entry; rebuild every entry from the diskbackuptasks table; or run a backup now. Each scheduler
 * entry stores a command line that starts this same executable again with --run-now --no-save, so
 * a scheduled run comes back through RunNow and Exec. Exec starts the imaging tool's command-line
 * utility either directly or under a long-task row, whose progress and status it polls and writes
 * once a second. It also sends optional emails when a run begins, succeeds or fails.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Xml;
using psacommon;
using psaobsolete;
using psa.scheduler.device;
using System.Threading;
using System.Web.Mail;
using System.Globalization;

namespace acronismng
{
    class App
    {
        /// <summary>
        /// GetATIEnterpriseInstallPath probes the five Settings keys below in this order: echo
        /// enterprise server, enterprise server, enterprise, server, workstation. The first key
        /// that opens supplies the MainExePath value, and the keys after it are not read.
        /// </summary>
        private const string ATI_ENTERPRISE_SETTINGS   = @"SOFTWARE\Acronis\TrueImageEnterprise\Settings";
        private const string ATI_ENTERPRISE_SERVER_SETTINGS   = @"SOFTWARE\Acronis\TrueImageEnterpriseServer\Settings";
        private const string ATI_SERVER_SETTINGS   = @"SOFTWARE\Acronis\TrueImageServer\Settings";
        private const string ATI_WORKSTATION_SETTINGS   = @"SOFTWARE\Acronis\TrueImageWorkstation\Settings";
        private const string ATI_ECHO_ENTERPRISE_SERVER_SETTINGS   = @"SOFTWARE\Acronis\TrueImageEchoEnterpriseServer\Settings";
        /// <summary>
        /// This file name is joined to the directory from the registry value, giving the full path
        /// of the utility that Exec and ExecLongTask launch.
        /// </summary>
        private const string ATI_ENTERPRISE_CMD_LINE_UTIL = "TrueImageCmd.exe";
        private const string ATI_SERVER_MAIN_EXE_PATH = "MainExePath";
        /// <summary>
        /// GetTaskId joins this prefix, an underscore and the database task id. For id 7 the key is
        /// the prefix followed by "_7". Command-line calls and Reconfigure therefore build the same
        /// key for the same row, and SetSchedulerTask relies on that to find and update an existing
        /// entry instead of adding a second one.
        /// </summary>
        private const string SCHED_TASK_ID = "{354D16BC-D324-42ca-9D48-ABCC12EFC1B7}";
        /// <summary>
        /// Backing field for the DB property, which creates it on first use. Every helper that goes
        /// through DB shares this one object.
        /// </summary>
        static PSAMySQLDatabase m_db;

        [STAThread]
        static int Main(string[] args)
        {
            // retCode stays -1 unless the chosen command returns without throwing. The help path
            // returns 0 before the switch is reached.
            int retCode = -1;
            Log.OutToConsole = false;
            try
            {
                // With no arguments there is no command to index, so the exception sends control
                // straight to the catch and the exit code is -1.
                if (args.Length == 0 )
                    throw new Exception( "Missing command parameter" );
                // Position 0 of the parser holds the command. Named options such as --task-id are
                // looked up by key in the handlers further down.
                CmdArgsParser argParser = new CmdArgsParser(args);
                if ( argParser[0] == "-h" || argParser[0] == "--help" )
                {
                    Usage();
                    return 0;
                }
                // Each case hands the whole parser to its handler, and every handler pulls the
                // options it needs from it.
                switch ( argParser[0] )
                {
                    case "--get-hdd-partitions": GetHDDpartitions(); break;
    
                    case "--create-task"  : 
                        // Echoes the full command line to the console before the task is created.
                        Console.WriteLine( string.Join( " ", args ) );
                        CreateTask( argParser  ); 
                        break;

                    case "--set-task-params":
                        SetTaskParams( argParser );
                        break;

                    case "--delete-task": DeleteTask(argParser ); break;

                    case "--run-now"      : RunNow( argParser ); break;

                    case "--reconfigure"  : Reconfigure(); break;

                    // An unknown command throws, so Main prints the message and returns -1 just as
                    // for a failed command.
                    default: 
                        throw new Exception( "Unexpected command " + argParser[0] );
                }
                retCode = 0;
            }
            catch ( Exception ex )
            {
                // Every exception from any command ends here. The message is written to the
                // console without a trailing newline, and the full exception goes to the log. The
                // exit code is the only success signal a caller gets.
                System.Console.Write( ex.Message );
                Log.Write( LogType.ERROR, ex );
            }
            return retCode;
        }
    
        /// <summary>
        /// WMI defines MediaType 12 as fixed hard disk media and DriveType 3 as a local disk. The
        /// query keeps such volumes only if size, free space and file system are all present, so
        /// the UInt64 casts further down never meet a null.
        /// </summary>
        public static void GetHDDpartitions()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk WHERE (MediaType=12 OR (MediaType IS NULL AND DriveType=3)) AND Size IS NOT NULL AND FreeSpace IS NOT NULL AND FileSystem IS NOT NULL");
            // Starts as an empty array so the foreach below does nothing when the DriveInfo
            // fallback has already filled the list. Both paths add to the same result list.
            IEnumerable queryCollection = new ManagementObject[0];
            ArrayList result = new ArrayList();     
            // Where WMI is missing (Mono: Get() throws), the machine's fixed disks as DriveInfo sees them.
            try { queryCollection = searcher.Get(); }
            catch (NotImplementedException) { foreach (DriveInfo drive in DriveInfo.GetDrives()) if (drive.DriveType == DriveType.Fixed && drive.IsReady) result.Add(new LogicalDisk("", drive.Name, drive.VolumeLabel, drive.DriveFormat, (UInt64)drive.TotalSize, (UInt64)drive.TotalFreeSpace)); }
            foreach (ManagementObject mo in queryCollection) 
            {
                // Volume name fallback chain: VolumeName first, then Description, then
                // VolumeSerialNumber, else an empty string. An empty VolumeName is not null, so it
                // still wins over a non-empty Description.
                string volumeName = "";
                if ( mo["VolumeName"] != null )
                    volumeName = (string)mo["VolumeName"];
                else if ( mo["Description"] != null )
                    volumeName = (string)mo["Description"];
                else if ( mo["VolumeSerialNumber"] != null )
                    volumeName = (string)mo["VolumeSerialNumber"];
                // Caption becomes the Caption attribute and the chosen label the Name attribute.
                // The Number argument is always an empty string at both creation sites.
                result.Add(new LogicalDisk( "", (string)mo["Caption"], volumeName, (string)mo[ "FileSystem" ], (UInt64) mo["Size"], (UInt64) mo["FreeSpace"] ));
            }

            // Output shape: a single disks root with one disk element per partition. Size and
            // FreeSpace are byte counts written as decimal strings, for example
            // Size="500107862016".
            XmlDocument doc = new XmlDocument();
            XmlElement disksElem = doc.CreateElement( "disks" );
            doc.AppendChild( disksElem );

            foreach ( LogicalDisk disk in result )
            {
                XmlElement diskElem = doc.CreateElement( "disk" );
                diskElem.SetAttribute( "Number", disk.Number );
                diskElem.SetAttribute( "Caption", disk.Caption );
                diskElem.SetAttribute( "Name", disk.Name );
                diskElem.SetAttribute( "FileSystem", disk.FileSystem );
                diskElem.SetAttribute( "Size", disk.Size.ToString() );
                diskElem.SetAttribute( "FreeSpace", disk.FreeSize.ToString() );
                disksElem.AppendChild( diskElem );
            }

            // The whole document goes out as one line of XML through Log.Result. This is the only
            // output of the command.
            Log.Result( doc.OuterXml );
        }

        /// <summary>
        /// A read-only holder for one partition's values. All values are set in the constructor,
        /// and only the XML writer above reads them.
        /// </summary>
        private class LogicalDisk
        {
            protected string _number = "";
            protected string _caption = "";
            protected string _name = "";
            protected string _fileSystem = "";
            protected UInt64 _size;
            protected UInt64 _freeSize;

            public LogicalDisk(string number, string capt, string name, string fileSystem, UInt64 size, UInt64 freeSize)
            {
                _number = number;
                _caption = capt;
                _name = name;
                _fileSystem = fileSystem;
                _size = size;
                _freeSize = freeSize;
            }

            public string Number
            {
                get { return _number; }
            }
            
            public string Caption
            {
                get { return _caption; }
            }
			
			public string Name
            {
                get { return _name; }
            }

            public string FileSystem
            {
                get { return _fileSystem; }
            }
            
            public UInt64 Size
            {
                get { return _size; }
            }
            
            public UInt64 FreeSize
            {
                get { return _freeSize; }
            }

            public override string ToString()
            {
                return "Number: " + Number.ToString() + " Caption: " + Caption + " Name: " + Name + " FileSystem: " + FileSystem + " Size: " + Size.ToString() + " FreeSpace: " + FreeSize.ToString();
            }
        }

        /// <summary>
        /// Returns the directory part of MainExePath. A value of "D:\Tools\Img\main.exe" gives
        /// "D:\Tools\Img". If none of the keys exists, it throws the "not installed"
        /// ApplicationException.
        /// </summary>
        private static string GetATIEnterpriseInstallPath()
        {
            RegistryKey ssKey = Registry.LocalMachine.OpenSubKey( ATI_ECHO_ENTERPRISE_SERVER_SETTINGS );
            if (ssKey == null)
            {
                ssKey = Registry.LocalMachine.OpenSubKey( ATI_ENTERPRISE_SERVER_SETTINGS );
                if ( ssKey == null )
                {
                    ssKey = Registry.LocalMachine.OpenSubKey( ATI_ENTERPRISE_SETTINGS );
                    if ( ssKey == null )
                    {
                        ssKey = Registry.LocalMachine.OpenSubKey( ATI_SERVER_SETTINGS );
                        if ( ssKey == null )
                        {
                            ssKey = Registry.LocalMachine.OpenSubKey( ATI_WORKSTATION_SETTINGS );
                            if ( ssKey == null )
                            {
                                throw new ApplicationException( "Acronis True Image Server is not installed." );
                            }
                        }
                    }
                }
            }
            Object mainExePath = ssKey.GetValue( ATI_SERVER_MAIN_EXE_PATH );
            // A missing value, or a value of a non-string registry type such as a DWORD, cannot be
            // turned into a path, so both cases throw.
            if ( mainExePath == null || !( mainExePath is String ) )
                throw new ApplicationException( "Unable to determine Acronis True Image Server installation path." );
            return Path.GetDirectoryName( (String) mainExePath );
        }

        /// <summary>
        /// Reads the registry on every call. Exec and ExecLongTask call it only when a backup is
        /// about to start.
        /// </summary>
        private static string GetCmdLineUtilPath( )
        {
            string ati_dir = GetATIEnterpriseInstallPath();
            return Path.Combine( ati_dir, ATI_ENTERPRISE_CMD_LINE_UTIL );
        }

        /// <summary>
        /// The schedule and the command line are parsed before the scheduler is loaded, so bad
        /// options throw before anything is touched. AddSchedulerTask refuses an id that already
        /// exists. SetTaskParams, by contrast, updates an existing entry.
        /// </summary>
        public static void CreateTask( CmdArgsParser argParser )
        {
            PSASchedulerTaskItemTimeStamp taskTimeStamp = GetTimestamp(argParser);
            PSASchedulerTaskItem taskItem = GetTaskItem( argParser );
            string taskId = GetTaskId(argParser);
            PSAScheduler cron = PSAScheduler.Load();
            AddSchedulerTask(cron, taskId, GetEnabled(argParser), taskItem, taskTimeStamp );
        }

        /// <summary>
        /// Works as an upsert: the same parsing as CreateTask, then SetSchedulerTask adds the entry
        /// or replaces its contents depending on whether the key is already present.
        /// </summary>
        public static void SetTaskParams( CmdArgsParser argParser )
        {
            string taskId = GetTaskId(argParser);
            bool enabled = GetEnabled(argParser);
            PSASchedulerTaskItemTimeStamp taskTimeStamp = GetTimestamp(argParser);
            PSASchedulerTaskItem taskItem = GetTaskItem( argParser );
            SetSchedulerTask(taskId, enabled, taskItem, taskTimeStamp);
        }
        
        /// <summary>
        /// Loads the scheduler afresh on each call. Reconfigure calls this once per row, so each
        /// row is loaded, changed and saved on its own.
        /// </summary>
        private static void SetSchedulerTask(string taskId,
            bool enabled,
            PSASchedulerTaskItem taskItem,
            PSASchedulerTaskItemTimeStamp taskTimeStamp)
        {
            PSAScheduler cron = PSAScheduler.Load();
            // Containts decides between the two paths. UpdateSchedulerTask indexes cron[taskId]
            // without a check of its own and relies on this test.
            if ( cron.Containts(taskId) )
                UpdateSchedulerTask( cron, taskId, enabled, taskItem, taskTimeStamp );
            else
                AddSchedulerTask( cron, taskId, enabled, taskItem, taskTimeStamp );
        }

        /// <summary>
        /// Only the exact string "enabled" turns the task on when --status is given. "Enabled",
        /// "disabled" or any other value yields false, which becomes EnableState.Disable.
        /// </summary>
        private static bool GetEnabled(CmdArgsParser argParser)
        {
            //Если задание метку status не содержит, то это означает, что задание вновь создается, значит его надо активировать
            return ( !argParser.Contains("--status") || argParser["--status"] == "enabled" );
        }

        /// <summary>
        /// A duplicate id throws InvalidOperationException before the scheduler is changed.
        /// Otherwise the new task gets exactly one time stamp and one command, a fixed description,
        /// the Wait overtime flag and the ConsoleWin custom flag, and the scheduler is saved.
        /// </summary>
        private static void AddSchedulerTask( PSAScheduler cron, string taskId, bool enabled, PSASchedulerTaskItem taskItem, PSASchedulerTaskItemTimeStamp taskTimeStamp )
        {
            if ( cron.Containts( taskId ) )
            { 
                throw new InvalidOperationException( String.Format( "Schrduler already contains task with id = '{0}'", taskId ) );
            }
            else
            {
                PSASchedulerTask task = new PSASchedulerTask( taskId );
                task.Description = "Zalnotor Disk Backup by Acronis True Image";
                task.TimeStamps.Add( taskTimeStamp );
                task.Add( taskItem );
                task.Overtime = OvertimeFlags.Wait;
                task.Enable = enabled ? EnableState.Enable : EnableState.Disable;
                task.Custom = (CustomFlags)CustomFlags.ConsoleWin;
                cron.Add( task );
                cron.Save();
            }
        }

        /// <summary>
        /// Clear removes the existing item and time stamps before the new ones are added, so the task
        /// keeps a single command. Overtime and Description keep their earlier values.
        /// </summary>
        private static void UpdateSchedulerTask( PSAScheduler cron, string taskId, bool enabled, PSASchedulerTaskItem taskItem, PSASchedulerTaskItemTimeStamp taskTimeStamp )
        {
            // The lookup needs the key to be present. SetSchedulerTask checks that first, and it
            // is the only caller shown.
            PSASchedulerTask task = cron[taskId];
            task.Clear();
            task.Add( taskItem );
            task.TimeStamps.Add( taskTimeStamp );
            task.Enable = enabled ? EnableState.Enable : EnableState.Disable;
            task.Custom = (CustomFlags) CustomFlags.ConsoleWin;
            cron.Save();
        }

        /// <summary>
        /// Both branches end in Exec. The difference is that a run carrying --task-id may first
        /// rewrite its scheduler entry, so the next scheduled run uses the parameters given now.
        /// </summary>
        public static void RunNow( CmdArgsParser argParser )
        {
            if ( argParser.Contains("--task-id") )
            {
                // Перезаписываем в cron строку запуска экзешника с учетом текущих параметров
                if ( argParser.Count > 1 && ! argParser.Contains( "--no-save" ) )
                {
                    // SetTaskParams parses the schedule options. A manual run that passes
                    // --task-id without --no-save must also give a valid --schedule-type and
                    // --schedule-time, or the exception stops it before Exec.
                    SetTaskParams( argParser );
                }

                Exec( argParser );
            }
            else
            {
                Exec( argParser );
            }
        }

        /// <summary>
        /// The order is fixed: begin email, log file name, long-task id, last_backup update, then
        /// the run. An explicit --long-task-id reuses that row; otherwise a row is created only
        /// when --task-id is given. Without a long task the utility runs directly. A failure there
        /// is reported by email and not rethrown, so Main still returns 0.
        /// </summary>
        private static void Exec(CmdArgsParser argParser)
        {
            EmailBegin(argParser);

            // Генерируем имя файла журнала
            string logFile = GeneratePathToLog();

            string longTaskId = null;
            // An explicit --long-task-id wins over --task-id, and no new row is inserted in that
            // case.
            if ( argParser.Contains("--long-task-id") )
            {
                longTaskId = argParser["--long-task-id"];
            }
            else if ( argParser.Contains("--task-id") )
            {
                //Создаем longtask и заполняем для него параметры
                longTaskId = CreateLongTask(argParser);
            }
            // last_backup is written before the utility starts, so it holds the start time of the
            // run even if the backup later fails. Only runs tied to a diskbackuptasks row update
            // it.
            if (argParser.Contains("--task-id")){//обновляем дату последнего запуска в БД
            UpdateDiskbackupTask(argParser);}

            if ( longTaskId == null )
            {
                // Запускаем Acronis True Image
                try
                {
                    // Any exception raised while building the path or arguments, or by execUtil
                    // itself, becomes a failure email with the log file attached if it exists.
                    ExecUtils.execUtil( GetCmdLineUtilPath(), GetExecArguments(argParser, logFile) );
                    EmailSuccess(argParser, logFile);
                }
                catch ( Exception ex )
                {
                    EmailError(argParser, logFile, ex);
                }
            }
            else
            {
                // The long-task path rethrows after its own error handling, so Main sees that
                // failure and returns -1.
                ExecLongTask(longTaskId, argParser, logFile);
            }
        }


        /// <summary>
        /// Builds a log path under the temp directory's ATILogs folder. The name follows the
        /// pattern yyyyMMdd.HH.txt, so two runs in the same clock hour share a base name. The
        /// method only picks a name; it does not create the file.
        /// </summary>
        private static string GeneratePathToLog()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "ATILogs").ToString();
            // The utility is given this path for its log, so the folder must exist before the name
            // is handed over.
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            string ext = ".txt";
            string tempFile = Path.Combine(tempDir, DateTime.Now.ToString("yyyyMMdd.HH") + ext);
            if (File.Exists(tempFile))
            {
                // When the base name is taken, candidates are the base name plus "[i].txt". For
                // base "X.txt" the tries are "X.txt[0].txt", then "X.txt[1].txt", and so on. The
                // first missing one is used. If all 65000 exist, the base name is returned
                // unchanged.
                for (int i = 0; i < 65000; i++ )
                {
                    if ( !File.Exists( tempFile + "[" + i.ToString() + "]" + ext ) )
                    {
                        tempFile = tempFile + "[" + i.ToString() + "]" + ext;
                        break;
                    }
                }
            }
            return tempFile;
        }

        /// <summary>
        /// The id is escaped before it is put in the SQL. The time uses the invariant
        /// DateTimeFormat, which gives the general pattern MM/dd/yyyy HH:mm:ss whatever the
        /// machine's culture. The statement runs on the shared connection without a transaction.
        /// </summary>
        private static void UpdateDiskbackupTask(CmdArgsParser argParser)
        {
            string sql = String.Format("UPDATE diskbackuptasks SET `last_backup` = '{1}' WHERE `id` = '{0}'",
                DB.escape(argParser["--task-id"]), DateTime.Now.ToString( CultureInfo.InvariantCulture.DateTimeFormat ));
            DB.execute(sql);
        }

        /// <summary>
        /// Polls the executor and the long-task row once a second until the executor stops.
        /// progress_text and progress_value hold the last pair written to the row; the starting
        /// pair of empty text and -1 means nothing has been written yet. The catch block also
        /// reuses progress_value as the value to store with the error.
        /// </summary>
        private static void ExecLongTask(string longTaskId, CmdArgsParser argParser, string logFile)
        {
            string progress_text = "";
            int progress_value = -1;
            int progress_max = 100;
            try
            {
                // Запускаем Acronis True Image в необходимом формате
                string installDir = GetCmdLineUtilPath();
                // The variable holds the full utility path from GetCmdLineUtilPath. The second
                // argument counts comma-separated sources: "C,D" gives 2. A value such as "C;D"
                // has no comma and counts as 1.
                LongTaskExecutor executor = new LongTaskExecutor( progress_max,
                                                                  argParser["--source"].Split(',').Length, 
                                                                  installDir, 
                                                                  GetExecArguments(argParser, logFile) );
                executor.Start();

                while (true)
                {
                    // A snapshot of the executor is taken before IsAlive is read. That way the
                    // pass that sees the executor stopped still writes the last progress it
                    // reported.
                    string cur_progress_text = executor.ProgressMsg;
                    int cur_progress_value = executor.ProgressValue;
                    bool running = executor.IsAlive;
                    bool failed = executor.IsError;

                    LongTaskStatus status = LongTaskStatus.Normal;
                    // The row's status is read only while the executor reports no error. Canceled
                    // leaves things as they are. Error in the row forces a failure. CancelPending
                    // cancels the executor and reports Canceled. If the row is missing,
                    // CheckLongTask throws, and control goes to the catch below.
                    if (!failed)
                    {
                        status = CheckLongTask(longTaskId);
                        switch (status)
                        {
                            case LongTaskStatus.Normal:
                                break;
                            case LongTaskStatus.Canceled:
                                break;
                            case LongTaskStatus.Error:
                                failed = true;
                                break;
                            case LongTaskStatus.CancelPending:
                                executor.Cancel();
                                status = LongTaskStatus.Canceled;
                                break;
                            default:
                                throw new ApplicationException(
                                    String.Format("Unexpected value '{0}' of long task status", status));
                        }
                    }

                    if ( failed )
                    {
                        // The exception carries the executor's error text, even when the failure
                        // came from the row's status and not from the executor itself.
                        throw new ApplicationException(executor.ErrorMsg);
                    }

                    // The row is written only when the text or the value has changed since the
                    // last write. This avoids a database update on every one-second pass.
                    if ( progress_text != cur_progress_text ||
                         progress_value != cur_progress_value )
                    {
                        progress_text = cur_progress_text;
                        progress_value = cur_progress_value;
                        UpdateLongTask( longTaskId, cur_progress_text, cur_progress_value, status );
                    }

                    // The loop ends only after the write above, so the final reading is stored
                    // before the Done update.
                    if ( ! running ) break;

                    Thread.Sleep( 1000 );
                }
                
                //Обновляем запись, говорящую ,что операция по бэкапированию Диска прошла успешно
            UpdateLongTask( longTaskId, "Backup process finished", progress_max, LongTaskStatus.Done );
            EmailSuccess(argParser, logFile);
            }
            catch ( Exception ex )
            {
                // The error update has its own try so that a database failure is only logged and
                // does not replace the original exception. After that the failure email is sent
                // and the original exception is rethrown.
                try
                {
                    UpdateLongTask( longTaskId, "An error occurred during the backup process", progress_value, LongTaskStatus.Error );
                }
                catch ( Exception e )
                {
                    Log.Write( LogType.ERROR, e );
                }
                EmailError(argParser, logFile, ex);
                throw;
            }
        }

        /// <summary>
        /// This message has no attachment, because a null log file tells SendEmail to skip
        /// AppendLog.
        /// </summary>
        private static void EmailBegin(CmdArgsParser argParser)
        {
            SendEmail(argParser, 
                String.Format("ATI backup process has begun at {0}." +
                "\nBackuping partitions: {1}" +
                "\nTo file: {2}", 
                DateTime.Now.ToString(), argParser["--source"], argParser["--target"]), 
                null);
        }

        private static void EmailSuccess(CmdArgsParser argParser, string logFile)
        {
            SendEmail(argParser,
                String.Format("ATI backup process has successefully finished at {0}."+
                "\nBackuping partitions: {1}" +
                "\nTo file: {2}",
                DateTime.Now.ToString(), argParser["--source"], argParser["--target"]), 
                logFile);
        }

        private static void EmailError(CmdArgsParser argParser, string logFile, Exception ex)
        {
            SendEmail(argParser, 
                String.Format("ATI backup process has failed at {0}."+
                "\nBackuping partitions: {1}" +
                "\nTo file: {2}" +
                "\nError: {3}",
                DateTime.Now.ToString(), argParser["--source"], argParser["--target"], ex.Message), 
                logFile);
        }

        /// <summary>
        /// Does nothing unless --email is given. The server is set to the local machine before
        /// every send. Every exception inside is logged as a warning and swallowed, so a mail
        /// problem never interrupts a backup or changes the exit code.
        /// </summary>
        private static void SendEmail(CmdArgsParser argParser, string text, string logFile)
        {
            try
            {
                if (!argParser.Contains("--email"))
                    return;
                SmtpMail.SmtpServer = "127.0.0.1";
                MailMessage mail = GetMailMessageTemplate(argParser);
                // The body must be set before AppendLog, because when the log is missing AppendLog
                // appends a note to the existing body.
                mail.Body = text;
                if (logFile != null)
                    AppendLog(mail, logFile);
                SmtpMail.Send(mail);
            }
            catch ( Exception ex )
            {
                Log.Write( LogType.WARN, ex );
            }
        }

        /// <summary>
        /// The sender comes from the admin_email setting, read through a new database object rather
        /// than the shared DB property. The recipient is the raw --email value.
        /// </summary>
        private static MailMessage GetMailMessageTemplate(CmdArgsParser argParser)
        {
            MailMessage mail = new MailMessage();
            mail.BodyEncoding = System.Text.Encoding.UTF8;
            mail.BodyFormat = MailFormat.Text;

            PSAMySQLDatabase PSADB = new PSAMySQLDatabase();
            mail.From = PSADB.getParam("admin_email");
            mail.To = argParser["--email"];
            mail.Subject = "Zalnotor ATI backup notification.";
            return mail;
        }

        /// <summary>
        /// An existing log is attached with Base64 encoding. If the log is missing, a note is added
        /// to the body so the recipient can tell that no log was produced.
        /// </summary>
        private static void AppendLog(MailMessage message, string logFile)
        {
            if (File.Exists(logFile))
            {
                MailAttachment attachment = new MailAttachment(logFile, MailEncoding.Base64);
                message.Attachments.Add(attachment);
            }
            else
            {
                message.Body = message.Body + "\n\nLog file of backup operation not found.";
            }
        }

        /// <summary>
        /// Turns the status into its stored string; Normal is written as "started". Done also
        /// forces the value to 100. A null or blank message leaves progress_text unchanged, and a
        /// longer one is cut to 245 characters, so a 300-character message keeps its first 245. The
        /// update runs in a transaction: it commits on success, and on failure rolls back and
        /// rethrows.
        /// </summary>
        private static void UpdateLongTask(string longTaskId, string message, int value, LongTaskStatus status)
        {
            String statusStr = "";
            switch (status)
            {
                case LongTaskStatus.Normal:
                    statusStr = "started";
                    break;
                case LongTaskStatus.Canceled:
                    statusStr = "canceled";
                    break;
                case LongTaskStatus.CancelPending:
                    statusStr = "cancel_pending";
                    break;
                case LongTaskStatus.Error:
                    statusStr = "error";
                    break;
                case LongTaskStatus.Done:
                    statusStr = "done";
                    value = 100;
                    break;
                default:
                    throw new ArgumentException(
                        String.Format("Unexpected value '{0}' of long task status", status));
            }

            // The value goes in as a bare number and the status string comes only from the switch
            // above. Only the message and the id pass through DB.escape.
            string sql = String.Format("UPDATE longtasks SET `progress_value` = {0}, `status` = '{1}'", value, statusStr);
            if ( message != null && message.Trim() != "" )
            {
                sql += String.Format(" ,`progress_text` = '{0}'", DB.escape(message.Length > 245 ? message.Substring(0, 245) : message));
            }
            sql += String.Format(" WHERE id='{0}'", DB.escape(longTaskId));
            DB.beginTrans();
            try
            {
                DB.execute( sql );
                DB.commitTrans();
            }
            catch
            {
                DB.rollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Reads the status column, index 1 of the SELECT. "not_started" and "started" both count
        /// as Normal. "done" or any unknown string throws ApplicationException. A missing row
        /// throws ArgumentException naming longTaskId.
        /// </summary>
        private static LongTaskStatus CheckLongTask( string longTaskId )
        {
            using ( PSAMySQLRecordSet rs = DB.query( String.Format( "SELECT id, status FROM longtasks WHERE id = '{0}'", DB.escape( longTaskId ) ) ) )
            {
                if ( ! rs.next() ) throw new ArgumentException( String.Format( "Long task with id={0} not found", longTaskId ), "longTaskId" );
                
                string statusStr = rs[1];
                switch ( statusStr )
                {
                    case "cancel_pending": return LongTaskStatus.CancelPending;
                    case "canceled": return LongTaskStatus.Canceled;
                    case "error": return LongTaskStatus.Error;
                    case "not_started":
                    case "started": return LongTaskStatus.Normal;
                    default:
                        throw new ApplicationException(
                            String.Format( "Unexpected value '{0}' of long task status", statusStr ) );
                }
            }
        }

        /// <summary>
        /// Done is only ever written by UpdateLongTask. CheckLongTask never returns it, so
        /// ExecLongTask's switch sees at most the other four values.
        /// </summary>
        enum LongTaskStatus
        {
            Normal,
            Canceled,
            CancelPending,
            Error,
            Done
        }

        /// <summary>
        /// Creates the shared connection object on first access, and every later access returns the
        /// same one. Reconfigure uses its own local object instead.
        /// </summary>
        private static PSAMySQLDatabase DB
        {
            get
            {
                if ( m_db == null ) m_db = new PSAMySQLDatabase();
                return m_db;
            }
        }

        /// <summary>
        /// Inserts a longtasks row and returns its new id as a string. The Hashtable values are
        /// ready-made SQL literals: strings carry their own quotes and numbers are bare. The row
        /// starts as not_started at 0 of 100 and records this process's id. The insert and any
        /// parameter rows share one transaction, rolled back and rethrown on failure.
        /// </summary>
        private static string CreateLongTask(CmdArgsParser argParser)
        {
            string longtask_id = null;

            // Exec calls this only when --task-id is present, so on that path the parameter rows
            // below are always written.
            string diskbackuptask_id =
                     argParser.Contains( "--task-id" ) ? argParser["--task-id"] : null;
            Hashtable longtask_props = new Hashtable();
            longtask_props.Add( "type", "'diskbackup'" );
            longtask_props.Add( "title", "'Disk backup status'" );
            longtask_props.Add( "status", "'not_started'" );
            longtask_props.Add( "progress_text", "'Starting...'" );
            longtask_props.Add( "progress_max", 100 );
            longtask_props.Add( "progress_value", 0 );
            longtask_props.Add( "start_time", "'" + DateTime.Now.ToString( CultureInfo.InvariantCulture.DateTimeFormat ) + "'" );
            longtask_props.Add( "owner_type", 1 );
            longtask_props.Add( "owner", 0 );
            longtask_props.Add( "pid", Process.GetCurrentProcess().Id );

            StringBuilder fields = new StringBuilder();
            StringBuilder values = new StringBuilder();
            string delim = "";
            // Hashtable enumeration order is not defined. Because fields and values are built in
            // the same pass, each column name still lines up with its value. For example, the
            // fields `type`, `title` pair with the values 'diskbackup', 'Disk backup status'.
            foreach ( DictionaryEntry entry in longtask_props )
            {
                fields.AppendFormat( "{0}{1}", delim, "`" + entry.Key.ToString() + "`" );
                values.AppendFormat( "{0}{1}", delim, entry.Value.ToString() );
                delim = ", ";
            }

            try
            {
                DB.beginTrans();

                string sql = String.Format( "INSERT INTO longtasks({0}) VALUES({1})", fields, values );
                DB.execute( sql );

                // lastInsertedID is read inside the transaction, right after the INSERT, so it
                // refers to the row just added.
                longtask_id = DB.lastInsertedID.ToString();

                if ( diskbackuptask_id != null )
                {
                    // Links the long task to its backup task and records the partitions and the
                    // storage path as three key and value rows.
                    DB.execute( String.Format( "INSERT INTO longtaskparams(`task_id`, `param`, `val`) VALUES({0}, 'diskbackuptask_id', '{1}')", longtask_id, DB.escape( diskbackuptask_id ) ) );
                    DB.execute( String.Format( "INSERT INTO longtaskparams(`task_id`, `param`, `val`) VALUES({0}, 'partitions', '{1}')", longtask_id, DB.escape( argParser["--source"] ) ) );
                    DB.execute( String.Format( "INSERT INTO longtaskparams(`task_id`, `param`, `val`) VALUES({0}, 'storage_path', '{1}')", longtask_id, DB.escape( argParser["--target"] ) ) );

                }

                DB.commitTrans();
            }
            catch
            {
                DB.rollbackTrans();
                throw;
            }

            return longtask_id;
        }

        /// <summary>
        /// An id that is not present is not an error. The scheduler is saved either way.
        /// </summary>
        public static void DeleteTask(CmdArgsParser argParser)
        {
            string taskId = GetTaskId(argParser); 
            PSAScheduler cron = PSAScheduler.Load();
            if (cron.Containts(taskId))
            {
                cron.Remove(cron[taskId]);
            }
            cron.Save();
        }

        private static string GetTaskId(CmdArgsParser argParser)
        {
            return GetTaskId(argParser["--task-id"] );
        }

        /// <summary>
        /// The same id format is used for command-line and database input. For example, id "12"
        /// becomes the prefix followed by "_12".
        /// </summary>
        private static string GetTaskId(string id)
        {
            return String.Format( "{0}_{1}", SCHED_TASK_ID, id );
        }

        /// <summary>
        /// The command's program is the path of the running entry assembly, so the scheduler
        /// relaunches this tool and not the backup utility.
        /// </summary>
        private static PSASchedulerTaskItem GetTaskItem(CmdArgsParser argParser)
        {
            string arguments = GetTaskArguments(argParser);
            string taskScript = System.Reflection.Assembly.GetEntryAssembly().Location;
            return new PSASchedulerTaskItem(taskScript, arguments);
        }

        /// <summary>
        /// Builds the stored command line: --run-now, --no-save, --task-id, --source and --target
        /// always, then the optional network credentials, image password, compression,
        /// --incremental and --email. Each token is escaped separately and followed by a space. The
        /// schedule options are left out, because the rerun carries --no-save and never reads them.
        /// </summary>
        private static string GetTaskArguments(CmdArgsParser argParser  )
        {
            StringBuilder arguments = new StringBuilder();
            arguments.Append(ExecUtils.escapeCmdArgument("--run-now") + " ");
            arguments.Append(ExecUtils.escapeCmdArgument("--no-save") + " ");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--task-id={0}", argParser["--task-id"]))+ " ");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--source={0}", argParser["--source"]))+ " ");
            string target = argParser["--target"];
            // A target made only of spaces counts as empty, so "   " is rejected here as well.
            if (target.Trim() == "")
                throw new ArgumentException("Parameter '--target' must be not empty", "--target");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--target={0}", target ))+ " ");
            if (argParser.Contains("--user-name"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument( String.Format("--user-name={0}", argParser["--user-name"] ) ) + " ");
            }
            if (argParser.Contains("--user-passwd"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--user-passwd={0}", argParser["--user-passwd"]))+ " ");
            }
            if (argParser.Contains("--image-passwd"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--image-passwd={0}", argParser["--image-passwd"]))+ " ");
            }
            // Compression must parse as an integer from 0 to 9. "abc" raises the format error with
            // the parse exception inside it, and "12" raises the range error. The original text is
            // kept, so "05" is written as "05".
            if (argParser.Contains("--compression"))
            {
                string compression = argParser["--compression"];
                int intCompr = 0;
                try
                {
                    intCompr = Int32.Parse(compression);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Incorerect format of parameter '--compression'", "--compression", e);
                }
                if (intCompr < 0 || 9 < intCompr)
                {
                    throw new ArgumentException("Parameter '--compression' must be in range 0..9", "--compression");
                }
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--compression={0}", compression))+ " ");
            }
            if (argParser.Contains("--incremental"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument("--incremental") + " ");
            }
            if (argParser.Contains("--email"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--email={0}", argParser["--email"]))+ " ");
            }

            return arguments.ToString();
        }

        /// <summary>
        /// Turns the same options into switches for the utility: create, progress on, the log path,
        /// partitions, file name, network user and password, image password, compression and
        /// incremental. Target and compression are checked the same way as in GetTaskArguments.
        /// Only the final /incremental token is appended without a trailing space.
        /// </summary>
        private static string GetExecArguments(CmdArgsParser argParser, string logFile)
        {
            StringBuilder arguments = new StringBuilder();
            arguments.Append(ExecUtils.escapeCmdArgument("/create") + " ");
            arguments.Append(ExecUtils.escapeCmdArgument("/progress:on") + " ");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("/log:{0}", logFile))+ " ");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("/partition:{0}", argParser["--source"]))+ " ");
            string target = argParser["--target"];
            if (target.Trim() == "")
                throw new ArgumentException("Parameter '--target' must be not empty", "--target");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("/filename:{0}", target ))+ " ");
            if (argParser.Contains("--user-name"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument( String.Format("/net_user:{0}", argParser["--user-name"] ) ) + " ");
            }
            if (argParser.Contains("--user-passwd"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("/net_password:{0}", argParser["--user-passwd"]))+ " ");
            }
            if (argParser.Contains("--image-passwd"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("/password:{0}", argParser["--image-passwd"]))+ " ");
            }
            if (argParser.Contains("--compression"))
            {
                string compression = argParser["--compression"];
                int intCompr = 0;
                try
                {
                    intCompr = Int32.Parse(compression);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Incorerect format of parameter '--compression'", "--compression", e);
                }
                if (intCompr < 0 || 9 < intCompr)
                {
                    throw new ArgumentException("Parameter '--compression' must be in range 0..9", "--compression");
                }
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("/compression:{0}", compression))+ " ");
            }
            if (argParser.Contains("--incremental"))
            {
                arguments.Append(ExecUtils.escapeCmdArgument("/incremental"));
            }
            

            return arguments.ToString();
        }

        /// <summary>
        /// Lowercases and checks the schedule type, parses the hour:minute time, then builds the
        /// matching time stamp from the day and week options. PrepareScheduleType allows only the
        /// four values handled below, so the switch always assigns a time stamp before returning.
        /// </summary>
        private static PSASchedulerTaskItemTimeStamp GetTimestamp(CmdArgsParser argParser)
        {
            string scheduleType = argParser["--schedule-type"];

            PrepareScheduleType(ref scheduleType);

            PSASchedulerTaskItemTimeStamp taskTimestamp = null;
            int hour, minute;

            string schedTime = argParser["--schedule-time"];
            
            ParseTime(schedTime, out hour, out minute );

            switch(scheduleType)
            {
                case "daily":
                    taskTimestamp = PSASchedulerTaskItemTimeStamp.Daily(hour, minute);
                    break;

                case "weekly":
                    string weeklyWeek = argParser["--schedule-week"];
                    string weeklyDay = argParser["--schedule-day"];
                    // GetWeeklyTimestamp takes the day list before the week value, the reverse of
                    // the order in which they are read here.
                    taskTimestamp = GetWeeklyTimestamp(hour, minute, weeklyDay, weeklyWeek);
                    break;

                case "monthly_by_day":
                    string monthlyDay = argParser["--schedule-day"];
                    taskTimestamp = GetMonthlyDailyTimestamp(hour, minute, monthlyDay);
                    break;

                case "monthly_by_week":
                    string monthlyWeek = argParser["--schedule-week"];
                    string monthlyWeekday = argParser["--schedule-day"];
                    taskTimestamp = GetMonthlyWeeklyTimestamp(hour, minute, monthlyWeek, monthlyWeekday);
                    break;
            }
            return taskTimestamp;
        }

        /// <summary>
        /// Both strings are parsed with int.Parse, so a non-numeric value throws FormatException.
        /// The week number is cast straight to the WhichWeek enum without a range check.
        /// </summary>
        private static PSASchedulerTaskItemTimeStamp GetMonthlyWeeklyTimestamp(int hour, int minute, 
            string monthlyWeek, string monthlyWeekday)
        {
            PSASchedulerTaskItemTimeStamp taskTimestamp;
            int month_week = int.Parse(monthlyWeek);
            int month_weekday = int.Parse(monthlyWeekday);
            taskTimestamp = PSASchedulerTaskItemTimeStamp.Monthly((TaskScheduler.WhichWeek) month_week,
                                                                  month_weekday,
                                                                  hour, minute);

            return taskTimestamp;
        }

        private static PSASchedulerTaskItemTimeStamp GetMonthlyDailyTimestamp(int hour, int minute, 
            string monthlyDay)
        {
            PSASchedulerTaskItemTimeStamp taskTimestamp;
            // The day string is parsed with int.Parse and passed on without a range check here.
            int month_day = int.Parse(monthlyDay);
            taskTimestamp = PSASchedulerTaskItemTimeStamp.Monthly(month_day, hour, minute);

            return taskTimestamp;
        }

        /// <summary>
        /// A comma-separated day list such as "1,3,5" becomes the array 1, 3, 5. The single hour
        /// and minute are wrapped in one-element arrays, and the week value is parsed as a short.
        /// </summary>
        private static PSASchedulerTaskItemTimeStamp GetWeeklyTimestamp(int hour, int minute,string weeklyDay, string weeklyWeek)
        {
            PSASchedulerTaskItemTimeStamp taskTimestamp;
            string[] weeklyDaysArr = weeklyDay.Split(',');
            int[] weekDays = new int[weeklyDaysArr.Length];
            for (int i = 0; i < weekDays.Length; i++)
            {
                weekDays[i] = Int32.Parse(weeklyDaysArr[i]);
            }
            short week = short.Parse(weeklyWeek);
            taskTimestamp = PSASchedulerTaskItemTimeStamp.Weekly(week, weekDays, new int[] { hour }, new int[] { minute });

            return taskTimestamp;
        }

        /// <summary>
        /// Normalises the type in place through ref, so "Weekly" becomes "weekly" for the caller's
        /// switch. A null or empty value and any value outside the four allowed names throw
        /// ApplicationException.
        /// </summary>
        private static void PrepareScheduleType(ref string schedType)
        {
            if (schedType == null || schedType == "")
            {
                throw new ApplicationException("Value for option '--schedule-type' not specified.");
            }

            schedType = schedType.ToLower();

            string[] allowedValues = {"daily", "weekly", "monthly_by_day", "monthly_by_week"};

            if (Array.IndexOf(allowedValues, schedType) == -1)
            {
                throw new ApplicationException("Invalid value for option '--schedule-type'.");
            }

        }

        /// <summary>
        /// Expects hour:minute. "7:05" gives delim 1, hour 7 and minute 5. ":30" fails with no
        /// hours, "7:" with no minutes, and "7" with the format error. "24:00" passes parsing but
        /// fails the hour range check. "7:5:1" throws FormatException because "5:1" is not a
        /// number.
        /// </summary>
        private static void ParseTime(string time, out int hour, out int minute)
        {
            int delim = time.IndexOf(':');
            if (delim < 0)
            {
                throw new ArgumentException("Incorrect time format. Use hour:minute for time choosing");
            }
            else if (delim == 0)
            {
                throw new ArgumentException("No hours specified in. Use hour:minute for time choosing");
            }
            else if (delim == time.Length - 1)
            {
                throw new ArgumentException("No minutes specified in. Use hour:minute for time choosing");
            }

            hour = Int32.Parse(time.Substring(0, delim));
            minute = Int32.Parse(time.Substring(delim + 1));
            if (0 > hour || hour >= 24)
                throw new ApplicationException("Invalid value range for hour");
            if (0 > minute || minute >= 60)
                throw new ApplicationException("Invalid value range for minute");

        }

        /// <summary>
        /// Reads the database start time as minutes after midnight: "545" gives 545 / 60 = 9 and
        /// 545 % 60 = 5, that is 09:05. A null or blank value means 00:00. "1440" gives hour 24 and
        /// throws. "-5" gives hour 0 and minute -5, so the minute check throws.
        /// </summary>
        private static void ParseTimeInt(string time, out int hour, out int minute)
        {
            if ( time == null || time.Trim().Length == 0 )
            {
                hour = 0;
                minute = 0;
                return;
            }

            int totalMinutes = Int32.Parse(time);
            hour = totalMinutes / 60;
            minute = totalMinutes % 60;
            if (0 > hour || hour >= 24)
                throw new ApplicationException("Invalid value range for hour");
            if (0 > minute || minute >= 60)
                throw new ApplicationException("Invalid value range for minute");

        }

        /// <summary>
        /// Rebuilds one scheduler entry for each diskbackuptasks row, adding or updating through
        /// SetSchedulerTask. The local DB variable hides the shared property, so this query runs on
        /// a connection opened here and closed in the finally block. The helpers below read row
        /// values by column index, so the SELECT's column order must stay as written.
        /// </summary>
        private static void Reconfigure()
        {
            PSAMySQLDatabase DB = new PSAMySQLDatabase();
            DB.open();
            try
            {
                // Получаем список настроек из БД
                using ( PSAMySQLRecordSet records = DB.query("SELECT "+
                               " id"+
                               ", status" +
                               ", partitions" +
                               ", storage_path" +
                               ", storage_type" + 
                               ", network_login" +
                               ", network_password" + 
                               ", last_backup " +
                               ", incremental" + 
                               ", compress_level" + 
                               ", email" + 
                               ", archive_password " + 
                               ", schedule_type" +
                               ", start_time" +
                               ", weekly_every" +
                               ", weekly_weekdays" +
                               ", monthly_day" +
                               ", monthly_week_number" +
                               ", monthly_weekday" + 
                           " FROM diskbackuptasks" ) )
                {
                    while ( records.next() )
                    {
                        string taskId = GetTaskId(records[0]);
                        // Only the exact string "enabled" turns the entry on; any other status
                        // disables it.
                        bool enabled = records[1] == "enabled";
                        PSASchedulerTaskItemTimeStamp taskTimeStamp = GetTimestamp(records);
                        PSASchedulerTaskItem taskItem = GetTaskItem( records );
                        SetSchedulerTask(taskId, enabled, taskItem, taskTimeStamp);
                    }
                }
            }
            finally
            {
                DB.close();
            }
        }

        /// <summary>
        /// Column indexes follow the SELECT in Reconfigure: 12 schedule_type, 13 start_time in
        /// minutes, 14 weekly_every, 15 weekly_weekdays, 16 monthly_day, 17 monthly_week_number, 18
        /// monthly_weekday. Unlike the command-line overload, the time comes in as total minutes
        /// and is read by ParseTimeInt.
        /// </summary>
        private static PSASchedulerTaskItemTimeStamp GetTimestamp(PSAMySQLRecordSet taskRecord)
        {
            string scheduleType = taskRecord[12];

            PrepareScheduleType(ref scheduleType);

            PSASchedulerTaskItemTimeStamp taskTimestamp = null;
            int hour, minute;
            string schedTime = taskRecord[13];

            ParseTimeInt(schedTime, out hour, out minute);

            switch (scheduleType)
            {
                case "daily":
                    taskTimestamp = PSASchedulerTaskItemTimeStamp.Daily(hour, minute);
                    break;

                case "weekly":
                    string weeklyDay = taskRecord[15];
                    string weeklyWeek = taskRecord[14];
                    taskTimestamp = GetWeeklyTimestamp(hour, minute, weeklyDay, weeklyWeek);
                    break;

                case "monthly_by_day":
                    string monthlyDay = taskRecord[16];
                    taskTimestamp = GetMonthlyDailyTimestamp(hour, minute, monthlyDay);
                    break;

                case "monthly_by_week":
                    string monthlyWeek = taskRecord[17];
                    string monthlyWeekday = taskRecord[18];
                    taskTimestamp = GetMonthlyWeeklyTimestamp(hour, minute, monthlyWeek, monthlyWeekday);
                    break;
            }
            return taskTimestamp;
        }

        /// <summary>
        /// The same command-line form as the parser overload, so a rebuilt entry launches the tool
        /// the same way a command-line entry does.
        /// </summary>
        private static PSASchedulerTaskItem GetTaskItem(PSAMySQLRecordSet taskRecord  )
        {
            string arguments = GetTaskArguments(taskRecord);
            string taskScript = System.Reflection.Assembly.GetEntryAssembly().Location;
            return new PSASchedulerTaskItem(taskScript, arguments);
        }

        /// <summary>
        /// Maps columns to options: 0 id, 2 partitions as --source, 3 storage_path as --target, 5
        /// and 6 network login and password, 11 archive_password, 9 compress_level, 8 incremental,
        /// 10 email. An empty string means the option is absent. For incremental, any non-empty
        /// value, "0" included, adds the flag.
        /// </summary>
        private static string GetTaskArguments(PSAMySQLRecordSet taskRecord)
        {
            StringBuilder arguments = new StringBuilder();
            arguments.Append(ExecUtils.escapeCmdArgument("--run-now") + " ");
            arguments.Append(ExecUtils.escapeCmdArgument("--no-save") + " ");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--task-id={0}", taskRecord[0])) + " ");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--source={0}", taskRecord[2])) + " ");
            string target = taskRecord[3];
            if (target.Trim() == "")
                throw new ArgumentException("Partitions must be not empty", "partitions");
            arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--target={0}", target)) + " ");
            if (taskRecord[5] != "")
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--user-name={0}", taskRecord[5])) + " ");
            }
            if (taskRecord[6] != "")
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--user-passwd={0}", taskRecord[6])) + " ");
            }
            if (taskRecord[11] != "")
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--image-passwd={0}", taskRecord[11])) + " ");
            }
            // Compression follows the same rules as on the command line: the text must parse as an
            // integer from 0 to 9, and the text itself is written.
            if (taskRecord[9] != "")
            {
                string compression = taskRecord[9];
                int intCompr = 0;
                try
                {
                    intCompr = Int32.Parse(compression);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Incorerect format of compression", "compression", e);
                }
                if (intCompr < 0 || 9 < intCompr)
                {
                    throw new ArgumentException("Compression must be in range 0..9", "compression");
                }
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--compression={0}", compression)) + " ");
            }
            if (taskRecord[8] != "")
            {
                arguments.Append(ExecUtils.escapeCmdArgument("--incremental") + " ");
            }
            if (taskRecord[10] != "")
            {
                arguments.Append(ExecUtils.escapeCmdArgument(String.Format("--email={0}", taskRecord[10])) + " ");
            }

            return arguments.ToString();
        }

        /// <summary>
        /// Help text printed for -h or --help, after which Main returns 0.
        /// </summary>
        public static void Usage()
        {
            System.Console.WriteLine("Usage: acronismng <command> [OPTIONS] ...");
            System.Console.WriteLine("");
            System.Console.WriteLine("Commands:");
            System.Console.WriteLine("");
            System.Console.WriteLine("--get-hdd-partitions");
            System.Console.WriteLine("");
            System.Console.WriteLine("--create-task");
            System.Console.WriteLine("    --schedule-type=type");
            System.Console.WriteLine("    --schedule-time=time");
            System.Console.WriteLine("    --source=C,D");
            System.Console.WriteLine("    --target=file_name");
            System.Console.WriteLine("    --email=email");
            System.Console.WriteLine("    [--schedule-day=day]");
            System.Console.WriteLine("    [--schedule-week=week]");
            System.Console.WriteLine("    [--schedule-month=month]");
            System.Console.WriteLine("    [--status=enabled|disabled]");
            System.Console.WriteLine("    [--user-name=u_name]");
            System.Console.WriteLine("    [--user-passwd=pass]");
            System.Console.WriteLine("    [--incremental]");
            System.Console.WriteLine("    [--compression=comp]");
            System.Console.WriteLine("    [--image-passwd=pass]");
            System.Console.WriteLine("");
            System.Console.WriteLine("--run-now");
            System.Console.WriteLine("    --task-id=id");
            System.Console.WriteLine("    --schedule-type=type");
            System.Console.WriteLine("    --schedule-time=time");
            System.Console.WriteLine("    --source=C;D");
            System.Console.WriteLine("    --target=file_name");
            System.Console.WriteLine("    --email=email");
            System.Console.WriteLine("    [--schedule-day=day]");
            System.Console.WriteLine("    [--schedule-week=week]");
            System.Console.WriteLine("    [--schedule-month=month]");
            System.Console.WriteLine("    [--status=enabled|disabled]");
            System.Console.WriteLine("    [--user-name=u_name]");
            System.Console.WriteLine("    [--user-passwd=pass]");
            System.Console.WriteLine("    [--incremental]");
            System.Console.WriteLine("    [--compression=comp]");
            System.Console.WriteLine("    [--image-passwd=pass]");
            System.Console.WriteLine("    [--long-task-id=id]");
            System.Console.WriteLine("");
            System.Console.WriteLine("--set-task-params");
            System.Console.WriteLine("    --task-id=id");
            System.Console.WriteLine("    --schedule-type=type");
            System.Console.WriteLine("    --schedule-time=time");
            System.Console.WriteLine("    --source=C,D");
            System.Console.WriteLine("    --target=file_name");
            System.Console.WriteLine("    --email=email");
            System.Console.WriteLine("    [--schedule-day=day]");
            System.Console.WriteLine("    [--schedule-week=week]");
            System.Console.WriteLine("    [--schedule-month=month]");
            System.Console.WriteLine("    [--status=enabled|disabled]");
            System.Console.WriteLine("    [--user-name=u_name]");
            System.Console.WriteLine("    [--user-passwd=pass]");
            System.Console.WriteLine("    [--incremental]");
            System.Console.WriteLine("    [--compression=comp]");
            System.Console.WriteLine("    [--image-passwd=pass]");
        }
    }
}
