/*
 * A command-line tool that reads and rewrites per-user schedules through the PSAScheduler API and
 * maintains hidden maintenance and backup tasks in the Windows scheduler. Main creates the shared
 * psa settings object and passes the arguments to Exec. Exec picks a command by its first argument
 * and checks the argument count. For most commands it then loads a schedule, changes it and saves
 * it while holding one named ExclusiveTask lock. Tasks carrying custom flags are system tasks that
 * get hides and set preserves. createTask builds the script.php and statistics tasks, and
 * SyncDomainBackup mirrors active rows of the BackupsScheduled table into hidden backup tasks.
 */
using System;
using System.IO;
using System.Collections;
using PSASchedulerTaskItemTimeStamp = psa.scheduler.device.PSASchedulerTaskItemTimeStamp;
using PSASchedulerTaskItemTimeStamps = psa.scheduler.device.PSASchedulerTaskItemTimeStamps;
using PSASchedulerTask = psa.scheduler.device.PSASchedulerTask;
using PSASchedulerTaskItem = psa.scheduler.device.PSASchedulerTaskItem;
using PSAScheduler = psa.scheduler.device.PSAScheduler;
using PSASchedulerCollection = psa.scheduler.device.PSASchedulerCollection;
using LogType = psacommon.LogType;
using Log = psacommon.Log;
using ExclusiveTask = psacommon.ExclusiveTask;
using System.Collections.Generic;
using System.ServiceProcess;

namespace crontabmng
{
    /// <summary>
    /// Static-only entry class; all state lives in static fields, so each process run handles
    /// exactly one command.
    /// </summary>
    class SchedulerFile
    {
        /// <summary>
        /// Settings lookup read through its indexer for "PRODUCT_ROOT_D" by every path-building
        /// helper; it is null until Main assigns it, so those helpers must not run before Main.
        /// </summary>
        static psaobsolete.psa psa = null;

		// lock param
		private static string ExclusiveTaskLockName = "{497845EB-9D24-449b-84F9-2F1FB5F41C92}";

        // script.php tasks ids
        private const string HourlyScriptTaskId  = "{BFAE0232-5306-4E56-AD0E-9C916E4C5AA0}";
        /// <summary>
        /// These task ids are fixed so that createTask and the cleanup steps find the same task on
        /// every run and update or remove it, instead of adding a duplicate.
        /// </summary>
        private const string DailyScriptTaskId   = "{712D7996-58AA-4a36-B64D-1809F3794A21}";
        private const string WeeklyScriptTaskId  = "{99254CDC-8EA7-49ee-8A49-FC2A169843B7}";
        private const string MonthlyScriptTaskId = "{7F9CD2FC-8C81-4f3c-AE0B-BB8C9BA560A7}";
        // web statistics executor task id
        private const string WebStatExecutorTaskId = "{9b734460-76dc-44ce-8ead-f2a6f19a707e}";

        [STAThread]
        static int Main(string[] args)
        {
            // Arguments are joined with a trailing space after each one only for the start-up log
            // line.
            string allArgs = "";
            foreach (string v in args) allArgs += v + " ";
            Log.OutToConsole = true;
            // A failure to log must not stop the command, so any logging exception is swallowed
            // here.
            try { Log.Write(LogType.LEVEL_INFO, "Start crontabmng " + allArgs); }
            catch {}
            int retval = 0;
            try {
                // Created before Exec because helpers such as phpExecutable and createTask read
                // paths from it.
                psa = new psaobsolete.psa();
                if (args.Length == 0) {
                    // With no arguments the usage text is printed and retval stays 0, unlike an
                    // unknown command, which returns 1 from Exec.
                    Usage();
                } else {
                    retval = Exec(args);
                }
            } catch (Exception e) {
                // Any exception from loading, saving, service control or database access ends here
                // and becomes exit code 1 after being logged.
                retval = 1;
                Log.Write(LogType.LEVEL_ERROR, e);
            }
            return retval;
        }

        /// <summary>
        /// Running, StartPending and ContinuePending count as active; every other status, such as
        /// Stopped or Paused, makes the callers call Start before waiting.
        /// </summary>
        private static bool IsActive(ServiceController controller)
        {
            switch (controller.Status)
            {
                case ServiceControllerStatus.ContinuePending:
                case ServiceControllerStatus.Running:
                case ServiceControllerStatus.StartPending:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns 1 for a wrong argument count or unknown command, the task's own result for
        /// run_task, and 0 for every other successful command; exceptions propagate to Main.
        /// </summary>
        protected static int Exec(string[] args)
        {
            string command = args[0];
            int argIndex = 1;
            int run_task_retval = 0;
            switch(command)
            {
                case "refresh":
                    // argIndex is 1, so this requires exactly one argument after the command, the
                    // user name.
                    if (args.Length-argIndex != 1) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        // Reads the stored schedule, merges in the current Windows scheduler
                        // state, and saves it back with the format forced to FORMAT_XML2.
                        PSAScheduler cron = PSAScheduler.Load(args[argIndex]);
                        cron.RefreshFromWindowsScheduler();
                        cron.DataFormat = PSAScheduler.DataFileFormat.FORMAT_XML2;
                        cron.Save();
                    }
                    break;

                case "get":
                    if (args.Length-argIndex != 1) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        PSAScheduler cron = PSAScheduler.Load(args[argIndex]);
                        // Extended is set before the XML is written, so the printed document uses
                        // the extended form.
                        cron.Extended = true;

                        // Tasks with any custom flag bit (masked by CF_ANY) are system tasks; they
                        // are gathered first and removed in a second pass so the schedule is not
                        // changed while it is being enumerated.
                        ArrayList deleteList = new ArrayList();
                        foreach (PSASchedulerTask task in cron) {
                            if( ((uint)task.Custom & (uint)global::psa.scheduler.device.CustomFlags.CF_ANY) != 0 )
                                deleteList.Add(task);
                        }

                        foreach( PSASchedulerTask task in deleteList ) {
                            cron.Remove(task);
                        }

                        // Only user tasks remain at this point, so the XML printed to the console
                        // omits hidden system tasks.
                        Log.ConsoleWriteUT8(cron.OuterXml);

                        // For compatibility with old behavior, add \n at end.
                        Console.WriteLine("");
                    }
                    break;

                case "set":
                    if (args.Length-argIndex != 2) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        // The new schedule comes from the file in the second argument, but it is
                        // saved under the user's path, replacing the stored one.
                        PSAScheduler newcron = PSAScheduler.LoadFrom(args[argIndex],args[argIndex+1]);
                        PSAScheduler oldcron = PSAScheduler.Load(args[argIndex]);
                        // Flagged system tasks are copied from the stored schedule into the new
                        // one, so a caller writing back what get returned cannot drop them.
                        foreach (PSASchedulerTask task in oldcron) {
                            if( ((uint)task.Custom & (uint)global::psa.scheduler.device.CustomFlags.CF_ANY) != 0 )
                                newcron.Add(task);
                        }
                        // Unlike refresh, the saved format follows PSAScheduler.PreferedFormat.
                        newcron.DataFormat = PSAScheduler.PreferedFormat;
                        newcron.SaveTo(PSAScheduler.SchedulePath(args[argIndex]));
                    }
                    break;

                case "get-all":
                    if (args.Length-argIndex != 1) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        // Same as get but without filtering, so system tasks are included in the
                        // output.
                        PSAScheduler cron = PSAScheduler.Load(args[argIndex]);
                        cron.Extended = true;
                        Log.ConsoleWriteUT8(cron.OuterXml);

                        // For compatibility with old behavior, add \n at end.
                        Console.WriteLine("");
                    }
                    break;

                case "set-all":
                    if (args.Length-argIndex != 2) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        // Replaces the whole stored schedule with the file contents, flagged
                        // system tasks included; nothing from the old schedule is kept.
                        PSAScheduler cron = PSAScheduler.LoadFrom(args[argIndex],args[argIndex+1]);
                        cron.DataFormat = PSAScheduler.PreferedFormat;
                        cron.SaveTo(PSAScheduler.SchedulePath(args[argIndex]));
                    }
                    break;

                case "allow": // Apply scheduler for this user
                    if (args.Length-argIndex != 1) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        PSAScheduler cron = PSAScheduler.Load(args[argIndex]);
                        // Saves only when the flag actually changes, so repeating allow leaves the
                        // file untouched; deny below follows the same rule.
                        if( !cron.Enable ) {
                            cron.Enable = true;
                            cron.Save();
                        }
                    }
                    break;

                case "deny": // Ignore scheduler for this user (data will be preserved)
                    if (args.Length-argIndex != 1) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        PSAScheduler cron = PSAScheduler.Load(args[argIndex]);
                        if( cron.Enable ) {
                            cron.Enable = false;
                            cron.Save();
                        }
                    }
                    break;

                case "remove":
                    if (args.Length-argIndex != 1) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        PSASchedulerCollection col = new PSASchedulerCollection();
                        col.RemoveScheduler(args[argIndex]);
                    }
                    break;
                case "removeall":
                    // removeall takes no further arguments and clears every scheduler through the
                    // collection.
                    if (args.Length-argIndex != 0) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        PSASchedulerCollection col = new PSASchedulerCollection();
                        col.RemoveAll();
                    }
                    break;

                case "sync":
                case "update":
                    if (args.Length-argIndex != 0) { Usage(); return 1;	} // Bad arguments
                    // "Schedule" is the Windows Task Scheduler service; it is started if needed
                    // and WaitForStatus without a timeout blocks until it reports Running, before
                    // the lock is taken.
                    using (ServiceController controller = new ServiceController("Schedule"))
                    {
                        if (!IsActive(controller))
                        {
                            controller.Start();
                        }
                        controller.WaitForStatus(ServiceControllerStatus.Running);

                        using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName))
                        {
                            PSASchedulerCollection col = new PSASchedulerCollection();
                            col.UpdateSchedules();
                        }
                    }
                    break;

                case "run_task":
                {
                    // Checks the total length rather than the count after argIndex: args[1] is the
                    // user name, args[2] the schedule file.
                    if (args.Length != 3) { Usage(); return 1; } // Bad arguments
                    PSAScheduler crontab = PSAScheduler.LoadFrom(args[1], args[2]);
                    // Only the first task in the loaded file is run; its tuple gives the exit code
                    // returned from Main and the text printed to the console.
                    PSASchedulerTask task = crontab[0];
                    // Runs without the ExclusiveTask lock, since it only reads the given file and
                    // does not save any schedule.
                    var tuple = task.run(args[argIndex]);
                    run_task_retval = tuple.Item1;
                    Console.WriteLine(tuple.Item2);
                    break;
                }

                case "rename": // rename scheduler for this user
                    if (args.Length-argIndex != 2) { Usage(); return 1;	} // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        PSASchedulerCollection col = new PSASchedulerCollection();
                        col.RenameScheduler(args[argIndex],args[argIndex+1]);
                    }
                    break;

                case "sync-domain-backup":
                    // An optional backup id limits the sync to that one task; with no id every
                    // backup task is synchronized.
                    if (args.Length-argIndex > 1) { Usage(); return 1; } // Bad arguments
                    if (args.Length-argIndex == 1) {
                        SyncDomainBackup(args[argIndex]);
                    }
                    else {
                        SyncDomainBackup();
                    }
                    break;

                case "configure-default":
                case "remove-daily-script-task":
                case "create-daily-script-task":
                case "create-web-stat-executor-task":
                    // These commands take no arguments besides the command name itself.
                    if (args.Length != 1) { Usage(); return 1; } // Bad arguments
                    using (ExclusiveTask lck = new ExclusiveTask(ExclusiveTaskLockName)) {
                        // Two generators seeded from fresh Guid hash codes give independent hour
                        // and minute picks; Next(0, 6) yields hours 0 to 5 and Next(0, 59) yields
                        // minutes 0 to 58, spreading start times between installations.
                        Random random = new Random(Guid.NewGuid().GetHashCode());
                        Random second_random = new Random(Guid.NewGuid().GetHashCode());
                        using (ServiceController controller = new ServiceController("Schedule"))
                        {
                            if (!IsActive(controller))
                            {
                                controller.Start();
                            }
                            controller.WaitForStatus(ServiceControllerStatus.Running);

                            // Both the admin and the service schedule are loaded and both are
                            // saved at the end, whichever of the four commands ran.
                            PSAScheduler admincron = PSAScheduler.Load(PSAScheduler.AdminAliasName);
                            admincron.Extended = true;
                            PSAScheduler serviceCron = PSAScheduler.Load(PSAScheduler.PanelAliasName);
                            serviceCron.Extended = true;

                            // cleanup legacy task (it was created in admincron)
                            if (command == "create-daily-script-task") {
                                // statisticsId finds the task whose executable is named
                                // statistics, or falls back to a fixed id; that task is removed
                                // from the admin schedule before the daily task is created in the
                                // service schedule.
                                string statId = statisticsId(admincron);
                                if (admincron.Containts(statId)) {
                                    admincron.Remove(admincron[statId]);
                                }
                            }

                            if (command == "remove-daily-script-task" && serviceCron.Containts(DailyScriptTaskId)) {
                                serviceCron.Remove(serviceCron[DailyScriptTaskId]);
                            }

                            if (command == "configure-default" || command == "create-daily-script-task") {
                                // A daily script task left in the admin schedule is removed so
                                // that only the copy in the service schedule remains.
                                if( admincron.Containts(DailyScriptTaskId) ) {
                                    admincron.Remove(admincron[DailyScriptTaskId]);
                                }
                                // Shown in the UI, so createTask gives a new task no custom flags
                                // and get still returns it.
                                createTask(serviceCron,
                                    "Daily script task",
                                    DailyScriptTaskId,
                                    phpExecutable(),
                                    "-q " + dailyScriptPath(),
                                    PSASchedulerTaskItemTimeStamp.Daily(random.Next(0, 6), second_random.Next(0, 59)),
                                    true // show task in ui
                                );
                            }
                            // configure-default also moves the weekly and monthly tasks out of the
                            // admin schedule, then creates the hourly, weekly and monthly variants
                            // hidden in the service schedule.
                            if (command == "configure-default") {
                                if( admincron.Containts(WeeklyScriptTaskId) ) {
                                    admincron.Remove(admincron[WeeklyScriptTaskId]);
                                }
                                if( admincron.Containts(MonthlyScriptTaskId) ) {
                                    admincron.Remove(admincron[MonthlyScriptTaskId]);
                                }

                                // All three hidden tasks run the same script.php as the daily
                                // task, with hourly, weekly or monthly as an extra argument.
                                createTask(serviceCron,
                                    "Hourly script task",
                                    HourlyScriptTaskId,
                                    phpExecutable(),
                                    "-q " + dailyScriptPath() + " hourly",
                                    PSASchedulerTaskItemTimeStamp.Hourly(second_random.Next(0, 59)),
                                    false // hide task in ui
                                );

                                createTask(serviceCron,
                                    "Weekly script task",
                                    WeeklyScriptTaskId,
                                    phpExecutable(),
                                    "-q " + dailyScriptPath() + " weekly",
                                    PSASchedulerTaskItemTimeStamp.Weekly(0, random.Next(0, 6), second_random.Next(0, 59)),
                                    false // hide task in ui
                                );

                                createTask(serviceCron,
                                    "Monthly script task",
                                    MonthlyScriptTaskId,
                                    phpExecutable(),
                                    "-q " + dailyScriptPath() + " monthly",
                                    PSASchedulerTaskItemTimeStamp.Monthly(1, random.Next(0, 6), second_random.Next(0, 59)),
                                    false // hide task in ui
                                );
                            }

                            // Unlike the script tasks, this one is placed in the admin schedule
                            // and left visible.
                            if (command == "create-web-stat-executor-task") {
                                createTask(admincron,
                                    "Daily web statistics analyzers run task",
                                    WebStatExecutorTaskId,
                                    Path.Combine(psa["PRODUCT_ROOT_D"], @"admin\bin\web_statistics_executor.exe"),
                                    "",
                                    PSASchedulerTaskItemTimeStamp.Daily(random.Next(0, 6), second_random.Next(0, 59)),
                                    true // show task in ui
                                );
                            }

                            // Save is called on both schedules even when a command changed only
                            // one of them.
                            admincron.Save();
                            serviceCron.Save();
                        }
                    }
                    break;
                default:
                    Usage();
                    return 1;
            }
            return run_task_retval;
        }

        private static string dequoteFileName(string fileName) {
            // When the name is longer than two characters and starts or ends with a double quote,
            // the first and last characters are dropped.
            if (2 < fileName.Length && ('"' == fileName[0] || '"' == fileName[fileName.Length-1])) {
                return fileName.Substring(1, fileName.Length - 2);
            }
            return fileName;
        }

        private static string statisticsId(PSAScheduler cron) {
            // Checks every item of every task in order and returns the id of the first whose file
            // name, without quotes and extension, equals "statistics" ignoring case; for example
            // "C:\x\Statistics.exe" in quotes matches.
            foreach (PSASchedulerTask task in cron) {
                foreach( PSASchedulerTaskItem item in task ) {
                    string v = Path.GetFileNameWithoutExtension(dequoteFileName(item.FileName));
                    if (0 == String.Compare("statistics", v, true)) {
                        Log.Write(LogType.LEVEL_INFO, "Found statistics id #" + task.Id);
                        return task.Id;
                    }
                }
            }
            // Returned when no task matches, so the caller's Containts check still runs against a
            // fixed id.
            return "ad08f1e5-f9e2-4be7-b4f7-fc8248acf5e8"; // default value
        }

        private static string dailyScriptPath() {
            // The path is wrapped in double quotes because it is appended to an argument string
            // after "-q ", where spaces in the path would otherwise split it.
            return "\"" + Path.Combine(psa["PRODUCT_ROOT_D"], @"admin\plib\DailyMaintainance\script.php") + "\"";
        }

        private static string phpExecutable() {
            // Not quoted, since it is assigned to FileName rather than placed inside an argument
            // string.
            return Path.Combine(psa["PRODUCT_ROOT_D"], @"admin\engine\php.exe");
        }

        /// <summary>
        /// Creates the task with the given id, or refreshes an existing one; timeStamp and show are
        /// used only when the task is new.
        /// </summary>
        private static void createTask(PSAScheduler cron,
            string description,
            string taskId,
            string executable,
            string arguments,
            PSASchedulerTaskItemTimeStamp timeStamp,
            bool show)
        {
            PSASchedulerTaskItem item = new PSASchedulerTaskItem();
            item.FileName = executable;
            // A null argument string is stored as empty.
            item.Arguments = arguments == null ? "" : arguments;
            item.CurrentDirectory = Path.Combine(psa["PRODUCT_ROOT_D"], "admin");

            PSASchedulerTask task = null;
            // For an existing task the current time stamps are copied out, Clear is called, the
            // single new item is added and the saved time stamps are put back, so a schedule the
            // user changed is kept and only the command line is replaced.
            if (cron.Containts(taskId)) {
                task = cron[taskId];
                PSASchedulerTaskItemTimeStamps timeStamps = new PSASchedulerTaskItemTimeStamps();
                foreach (PSASchedulerTaskItemTimeStamp timestamp in task.TimeStamps) {
                    timeStamps.Add(timestamp);
                }
                task.Clear();
                task.Add(item);
                // An empty description leaves the existing task's description unchanged.
                if (!string.IsNullOrEmpty(description))
                    task.Description = description;
                foreach (PSASchedulerTaskItemTimeStamp timestamp in timeStamps) {
                    task.TimeStamps.Add(timestamp);
                }
            } else {
                task = new PSASchedulerTask(taskId);
                task.Add(item);
                task.Description = description;
                task.TimeStamps.Add(timeStamp);
                // Hidden tasks get an EMail value of two double-quote characters and the
                // CF_DAILY_SCRIPT_TASK and CF_HIDE flags, which makes get filter them out and set
                // preserve them.
                if (!show) {
                    task.EMail = @""""""; // we do not need output, it is redirected to logs
                    task.Custom = global::psa.scheduler.device.CustomFlags.CF_DAILY_SCRIPT_TASK | global::psa.scheduler.device.CustomFlags.CF_HIDE;
                }
                cron.Add(task);
            }
        }

        /// <summary>
        /// Prints the command summary; Exec calls it before returning 1 for bad arguments.
        /// </summary>
        protected static void Usage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("\t   crontabmng refresh 'username'");
            Console.WriteLine("\t   crontabmng get     'username'");
            Console.WriteLine("\t   crontabmng set     'username' filename");
            Console.WriteLine("\t   crontabmng allow   'username'");
            Console.WriteLine("\t   crontabmng deny    'username'");
            Console.WriteLine("\t   crontabmng remove  'username'");
            Console.WriteLine("\t   crontabmng rename  'username' 'newusername'");
            Console.WriteLine("\t   crontabmng sync-domain-backup [backup_task_id]");
            Console.WriteLine("\t   crontabmng sync");
            Console.WriteLine("\t   crontabmng update");
            Console.WriteLine("\t   crontabmng run_task username filename");
            Console.WriteLine("\t   crontabmng configure-default");
	        Console.WriteLine("\t   crontabmng disable-owned-tasks true|false");
	        Console.WriteLine("\t   crontabmng get-disable-owned-tasks");
        }

        /// <summary>
        /// The no-argument form passes an empty id, which means synchronize every backup task.
        /// </summary>
        private static void SyncDomainBackup() {
            SyncDomainBackup("");
        }

        /// <summary>
        /// Holds the lock for the whole read-query-update-save sequence on the admin schedule.
        /// </summary>
        private static void SyncDomainBackup(string task_id) {
            using (new ExclusiveTask(ExclusiveTaskLockName)) {
                PSAScheduler admincron = PSAScheduler.Load(PSAScheduler.AdminAliasName);
                admincron.Extended = true;
                // With an empty id this is just the "Domain Backup Scheduler " prefix followed by
                // a space, used to match every backup task.
                string taskName = "Domain Backup Scheduler " + task_id;

                ArrayList deleteList = new ArrayList();
                // Candidates for deletion: with an id, only the task whose id equals taskName
                // ignoring case; without one, every task whose id starts with the prefix. Tasks
                // that still have an active row are taken off this list later.
                foreach (PSASchedulerTask task in admincron)
                    if (task_id.Length > 0)
                    {
                        if (string.Compare(task.Id, taskName, true) == 0)
                            deleteList.Add(task);
                    }
                    else if (String.Compare(task.Id, 0, taskName, 0, taskName.Length, true) == 0)
                        deleteList.Add(task);

                psaobsolete.PSAMySQLDatabase db = new psaobsolete.PSAMySQLDatabase();
                db.open();
                // Only active schedules are read; with an id the query is narrowed to that row,
                // using the escaped value.
                string sql = "SELECT bs.id, bs.period, bs.backup_day, bs.backup_time, bs.obj_id, bs.obj_type from BackupsScheduled bs WHERE bs.active='true'";
                if (task_id.Length > 0)
                     sql += " AND bs.id = '" + db.escape(task_id) + "'";
				psaobsolete.PSAMySQLRecordSet rs = db.query(sql);
                while (rs.next()) {
                    string gid = rs[0];
                    PSASchedulerTaskItemTimeStamp ts = null;

                    int period = Int32.Parse(rs[1]);
                    int day = Int32.Parse(rs[2]);

                    string[] timeFormats = new string[]{"HH:mm:ss"};
                    // backup_time must be in HH:mm:ss form; any other text, like a non-numeric
                    // period or day, throws and ends the run with exit code 1 from Main.
                    DateTime time = DateTime.ParseExact(rs[3], timeFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                    int hour = time.Hour;
                    int minutes = time.Minute;

                    // Period in seconds picks the schedule kind: up to 3600 is hourly, up to 86399
                    // is several times a day, exactly 86400 is daily, up to 604800 is weekly,
                    // anything longer is monthly.
                    if (period <= 3600) {
                        ts = (minutes >= 0)
                            ? PSASchedulerTaskItemTimeStamp.Hourly(minutes)
                            : PSASchedulerTaskItemTimeStamp.Hourly();
                    }
                    else if (period < 86400) {
                        // Example: period 21600 and time 22:30 give times = 4 and stick = 6, so
                        // the loop fills hours 22, 4, 10, 16 (28 wraps to 4), all at minute 30.
                        int times = 86400 / period;
                        int stick = period/3600;
                        int[] hourSpan = new int[times];
                        int[] minuteSpan = (minutes >= 0) ? new int[]{minutes} : new int[1];

                        int start_hour = (hour >= 0) ? hour : 0;
                        for (int i = 0; i < times; ++i) {
                            // Hours past 23 wrap to the next day so every entry stays in 0 to 23.
                            if (start_hour > 23) start_hour -= 24;
                            hourSpan[i] = start_hour;
                            start_hour += stick;
                        }

                        ts = PSASchedulerTaskItemTimeStamp.Daily(hourSpan, minuteSpan);
                    }
                    else if (period == 86400) {
                        ts =( hour >= 0 && minutes >= 0 )
                            ? PSASchedulerTaskItemTimeStamp.Daily(hour, minutes)
                            : PSASchedulerTaskItemTimeStamp.Daily();
                    }
                    else if (period <= 7*86400) {
                        ts = (day >= 0 && hour >= 0 && minutes >= 0)
                            ? PSASchedulerTaskItemTimeStamp.Weekly(day, hour, minutes)
                            : PSASchedulerTaskItemTimeStamp.Weekly();
                    }
                    else {
                        ts = (day >= 0 && hour >= 0 && minutes >= 0)
                            ? PSASchedulerTaskItemTimeStamp.Monthly(day, hour, minutes)
                            : PSASchedulerTaskItemTimeStamp.Monthly();
                    }

                    PSASchedulerTaskItem item = new PSASchedulerTaskItem();
                    // Each backup task runs scheduled_backup.exe with --dump and the row's id.
                    item.FileName = Path.Combine(psa["PRODUCT_ROOT_D"], @"admin\bin\scheduled_backup.exe");
                    item.Arguments = "--dump " + gid;

                    string taskId = "Domain Backup Scheduler " + rs[0];
                    // "nice" - true if backup must run with a low priority
                    bool nice = ("true" == db.getParam("bu_nice"));

                    // An existing task is rebuilt in place with the new time stamp and item,
                    // forced enabled and hidden, and taken off the delete list; its description
                    // and EMail stay as they were.
                    if (admincron.Containts(taskId)) {
                        PSASchedulerTask taskObj = admincron[taskId];
                        taskObj.Clear();
                        taskObj.TimeStamps.Add(ts);
                        taskObj.Add(item);
                        taskObj.Enable = global::psa.scheduler.device.EnableState.EM_ENABLE;
                        taskObj.Custom = global::psa.scheduler.device.CustomFlags.CF_DAILY_SCRIPT_TASK | global::psa.scheduler.device.CustomFlags.CF_HIDE;
                        taskObj.Priority = nice ? global::psa.scheduler.device.TaskPriority.TP_BELOW_NORMAL : global::psa.scheduler.device.TaskPriority.TP_NORMAL;
                        // Both branches set the same 14-day value for RunnigTime.
                        taskObj.RunnigTime = TimeSpan.FromDays(14);
                        deleteList.Remove(taskObj);
                    }
                    else {
                        // A new task gets, in addition, the two-quote EMail value and a
                        // description derived from the backed-up object.
                        PSASchedulerTask taskObj = new PSASchedulerTask(taskId);
                        taskObj.TimeStamps.Add(ts);
                        taskObj.Add(item);
                        taskObj.EMail = @""""""; // we do not need output, it is redirected to logs
                        taskObj.Custom = global::psa.scheduler.device.CustomFlags.CF_DAILY_SCRIPT_TASK | global::psa.scheduler.device.CustomFlags.CF_HIDE;
                        taskObj.Description = getBackupTaskDescription(db, rs[4], rs[5]);
                        taskObj.Priority = nice ? global::psa.scheduler.device.TaskPriority.TP_BELOW_NORMAL : global::psa.scheduler.device.TaskPriority.TP_NORMAL;
                        taskObj.RunnigTime = TimeSpan.FromDays(14);
                        admincron.Add(taskObj);
                    }
                }
                // Whatever is still on the list had no matching active row and is removed before
                // saving.
                foreach (PSASchedulerTask task in deleteList)
                    admincron.Remove(task);
                admincron.Save();
            }
        }

		/// <summary>
		/// Builds the description from the object type: server gets fixed text; reseller and client
		/// get their pname; domain gets its displayName; any other type gives an empty string.
		/// </summary>
		private static string getBackupTaskDescription(psaobsolete.PSAMySQLDatabase db, string objectId, string objectType) {
			switch (objectType) {
			case "server":
				return "Backup for the server";
			case "reseller":
			case "client":
				string description = ("reseller" == objectType) ? "Backup for the reseller " : "Backup for the customer ";
				psaobsolete.PSAMySQLRecordSet rs = db.query("SELECT pname FROM clients WHERE id = '" + db.escape(objectId) + "'");
				// Every returned row is appended to the prefix, so no matching row leaves only the
				// prefix text.
				while (rs.next()) {
					description = description + rs[0];
				}
				return description;
			case "domain":
				string subscriptionDesc = "Backup for the subscription ";
				psaobsolete.PSAMySQLRecordSet rs1 = db.query("SELECT displayName FROM domains WHERE id = '" + db.escape(objectId) + "'");
				while (rs1.next()) {
					subscriptionDesc = subscriptionDesc + rs1[0];
				}
				return subscriptionDesc;
			default:
				return string.Empty;
			}
		}
    }
}
