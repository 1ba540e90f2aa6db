/*
 * Command-line tool that reads and changes spam filter settings through an ISpamFilter taken from
 * a business-provider transaction. Main picks a command from the first argument. Apart from the
 * two listing commands, each command runs inside an ExclusiveTask scope, changes server-wide or
 * per-mailname settings, and on most paths commits the transaction and asks the mail provider
 * proxy to refresh its spam settings. The --check command rebuilds the whole filter configuration
 * from the sa_conf, sa_list and sa_param tables. Training and the mailbox rename and remove
 * commands run sa-learn under Perl, moving per-user Bayes data through a temporary dump file.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using psainterfaces.Devices.Mail.SpamFilter;
using psainterfaces.Business;
using psainterfaces.Base;

using psacommon;

using psaobsolete;

using MailProviderProxy;

using System.IO;

using System.Text;

/// <summary>
/// All members are static, so the class keeps no instance state. The only shared state is the
/// Log.OutToConsole flag, which Main turns on and the two log helpers switch off for a moment and
/// then restore.
/// </summary>
class SpamFilterProgram
{
    #region Imports

    /// <summary>
    /// Win32 CreateEvent import, used only by SetEvent. It creates or opens a named event and
    /// returns its handle, with the reset mode and initial state given by the two bool arguments.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateEvent")]
    static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

	#endregion

    #region protected
    /// <summary>
    /// Every command path in Main calls this once, gets a new provider, and opens exactly one
    /// transaction from it.
    /// </summary>
    protected static IBusinessProvider GetBusinessProvider()
    {
        return new GalmeRa.BusinessProvider();
    }

    /// <summary>
    /// Splits a comma-separated argument and adds each non-empty piece to the collection, so
    /// "a,,b," adds only "a" and "b". Pieces are not trimmed, so "a, b" adds " b" with its leading
    /// space. A null argument (option not given) makes Split throw a NullReferenceException, which
    /// Main's catch turns into exit code 1.
    /// </summary>
    protected static void addToList(string patterns, IUniqueStringCollection list)
    {
        string[] ps = patterns.Split(',');
        foreach (string p in ps)
        {
            if (p.Length > 0)
            {
                list.CreateNew(p);
            }
        }
    }

    /// <summary>
    /// Mirror of addToList. Each non-empty comma-separated piece is removed with the same splitting
    /// and no trimming, so the text must match the stored entry exactly. A null argument also
    /// throws and ends with exit code 1.
    /// </summary>
    protected static void delFromList(string patterns, IUniqueStringCollection list)
    {
        string[] ps = patterns.Split(',');
        foreach (string p in ps)
        {
            if (p.Length > 0)
            {
                list.Remove(p);
            }
        }
    }

    /// <summary>
    /// Logs every entry as key=value at INFO level, walking the collection by index so it keeps its
    /// stored order. Main has already turned console output on.
    /// </summary>
    protected static void printList(NameValueCollection list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            Log.Write(LogType.INFO, string.Format("{0}={1}", list.GetKey(i), list.Get(i)));
        }
    }

    /// <summary>
    /// Replaces the server-wide filter's white and black lists with the sa_list rows whose mailname
    /// is empty. It then replaces languages, locales, trusted networks and report text with the
    /// sa_param rows of the given config id. Because each collection is cleared before it is
    /// loaded, entries gone from the database also disappear from the filter. MaxSpamSize and
    /// MaxSpamThreads are not reset, so they keep their current values unless a matching row
    /// parses.
    /// </summary>
    protected static void setServerWideSettings(PSAMySQLDatabase db, string id, ISpamFilter filter)
    {
        filter.WhiteList.RemoveAll();
        filter.BlackList.RemoveAll();
        // Any color other than "white" or "black" matches no case, so that row is ignored.
        using (PSAMySQLRecordSet rs = db.query("select pattern,color from sa_list where mailname=''"))
        {
            while (rs.next())
            {
                string pattern = rs[0];
                string color = rs[1];
                switch (color)
                {
                    case "white":
                        filter.WhiteList.CreateNew(pattern);
                        break;
                    case "black":
                        filter.BlackList.CreateNew(pattern);
                        break;
                }
            }
        }

        filter.Languages.RemoveAll();
        filter.Locales.RemoveAll();
        filter.TrustedNetworks.RemoveAll();
        // Reset to null so the filter ends up with no report text when no report_text row exists.
        // If several rows exist, the last row read wins.
        filter.ReportText = null;
        // The id comes from the sa_conf row being processed in checkSpamSettings and is put
        // straight into the query text.
        using (PSAMySQLRecordSet rs = db.query(string.Format("select name,value from sa_param where conf_id={0}", id)))
        {
            while (rs.next())
            {
                string name = rs[0];
                string value = rs[1];
                switch (name)
                {
                    case "ok_language":
                        filter.Languages.CreateNew(value);
                        break;
                    case "ok_locale":
                        filter.Locales.CreateNew(value);
                        break;
                    case "trusted_network":
                        filter.TrustedNetworks.CreateNew(value);
                        break;
                    case "report_text":
                        filter.ReportText = value;
                        break;
                    case "max_mail":
                        try
                        {
                            // A value that does not parse as an int, such as "10k", is ignored and
                            // the previous MaxSpamSize stays.
                            filter.MaxSpamSize = int.Parse(value);
                        }
                        catch
                        {
                        }
                        break;
                    case "max_spam_threads":
                        try
                        {
                            // Same rule as max_mail: an unparsable value leaves MaxSpamThreads
                            // unchanged.
                            filter.MaxSpamThreads = int.Parse(value);
                        }
                        catch
                        {
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds one mailname's filter from its sa_list rows and its sa_param rows. It clears the
    /// user's white, black, unwhite and unblack lists, then reloads them. A row with an empty color
    /// is an opt-out from a server entry: it lands in UnWhiteList and/or UnBlackList only if
    /// srvFilter's matching list already holds that pattern when this runs. Unlike the server
    /// version, size and thread limits are not read here.
    /// </summary>
    protected static void setPersonalSettings(PSAMySQLDatabase db, string id, string mailname, ISpamFilter srvFilter, ISpamFilterMailname usrFilter)
    {
        usrFilter.WhiteList.RemoveAll();
        usrFilter.UnWhiteList.RemoveAll();
        usrFilter.BlackList.RemoveAll();
        usrFilter.UnBlackList.RemoveAll();
        // db.escape is applied to the mailname before it is placed between the quotes of the
        // query.
        using (PSAMySQLRecordSet rs = db.query(string.Format("select pattern,color from sa_list where mailname='{0}'", db.escape(mailname))))
        {
            while (rs.next())
            {
                string pattern = rs[0];
                string color = rs[1];
                switch (color)
                {
                    case "white":
                        usrFilter.WhiteList.CreateNew(pattern);
                        break;
                    case "black":
                        usrFilter.BlackList.CreateNew(pattern);
                        break;
                    // Example: the server white list holds "x" and the user has the row ("x", ""),
                    // so "x" goes into UnWhiteList. If the server lists hold neither, the row is
                    // dropped.
                    case "":
                        if (srvFilter.WhiteList.Contains(pattern))
                        {
                            usrFilter.UnWhiteList.CreateNew(pattern);
                        }
                        if (srvFilter.BlackList.Contains(pattern))
                        {
                            usrFilter.UnBlackList.CreateNew(pattern);
                        }
                        break;
                }
            }
        }

        usrFilter.Languages.RemoveAll();
        usrFilter.Locales.RemoveAll();
        usrFilter.TrustedNetworks.RemoveAll();
        // Cleared to null for the same reason as the server version: no row means no user report
        // text, and with several rows the last one wins.
        usrFilter.ReportText = null;
        using (PSAMySQLRecordSet rs = db.query(string.Format("select name,value from sa_param where conf_id={0}", id)))
        {
            while (rs.next())
            {
                string name = rs[0];
                string value = rs[1];
                switch (name)
                {
                    case "ok_language":
                        usrFilter.Languages.CreateNew(value);
                        break;
                    case "ok_locale":
                        usrFilter.Locales.CreateNew(value);
                        break;
                    case "trusted_network":
                        usrFilter.TrustedNetworks.CreateNew(value);
                        break;
                    case "report_text":
                        usrFilter.ReportText = value;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Brings the filter and the mail provider in line with the database. It reads the server row's
    /// flt_enabled to decide whether server filtering and user configs are on. It turns user
    /// configs off in the database when the filter lacks the SpamFilterServerWide feature, and
    /// applies the enable flag to both the filter and the provider. It then walks every sa_conf
    /// row, loading server-wide settings from the row with an empty mailname and per-mailname
    /// settings from the rest. It ends with one UpdateConfig.
    /// </summary>
    protected static void checkSpamSettings(ISpamFilter filter)
    {
        PSAMySQLDatabase db = new PSAMySQLDatabase();
        ISpamFilterMailnames usrFilters = null;
        bool ensableServerFilter = false;
        bool ensableUserConfigs = false;

        // Check for server filter
        using (PSAMySQLRecordSet rs = db.query("select flt_enabled from sa_conf where mailname=''"))
        {
            // With no server row, both flags stay false, so filtering and user configs are
            // switched off below.
            if (rs.next())
            {
                string flt_enabled = rs[0];
                // "both" sets both flags, "serv" only the server flag, "user" only the user flag.
                // Any other value, including an empty string, leaves both flags false.
                ensableServerFilter = flt_enabled == "serv" || flt_enabled == "both";
                ensableUserConfigs = flt_enabled == "user" || flt_enabled == "both";
            }
        }

        // Per-mailname filters are reached only when this feature is present. Otherwise usrFilters
        // stays null and every row with a mailname is skipped in the loop below.
        if (filter.HasFeature(SpamFilterFeature.SpamFilterServerWide))
        {
            usrFilters = filter.MailMames;
        }
        else if (ensableUserConfigs)
        {
            // Rewrites the stored mode without the user part. Example: "both" becomes "serv",
            // "user" becomes "", and the in-memory flag is cleared to match.
            db.execute(string.Format("update sa_conf set flt_enabled = '{0}' where mailname=''", ensableServerFilter ? "serv" : ""));
            ensableUserConfigs = false;
        }

        // The filter's flag and the mail provider's spam filter switch are set from the same
        // value, so both reflect the database.
        filter.Enable = ensableServerFilter;
        using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
        {
            mc.EnableSpamFilter(ensableServerFilter);
        }

        filter.EnableUserConfigs = ensableUserConfigs;

        // Process SA configs
        using (PSAMySQLRecordSet rs = db.query("select id,mailname,flt_enabled,rw_subject_tag,hits_required from sa_conf"))
        {
            while (rs.next())
            {
                string sa_conf_id = rs[0];
                string mailname = rs[1];
                string flt_enabled = rs[2];
                string rw_subject_tag = rs[3];
                string hits_required = rs[4];

                {
                    // A null or empty mailname marks the server-wide row. There, an empty
                    // rw_subject_tag becomes null on the filter, but setSpamSubject still receives
                    // the raw string, empty or not.
                    if (mailname == null || mailname.Length == 0)
                    {
                        // Setup server wide configurations
                        filter.ModifyHeader = rw_subject_tag.Length > 0 ? rw_subject_tag : null;
                        using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                        {
                            mc.setSpamSubject(rw_subject_tag);
                        }

                        // float.Parse uses the current culture's number format. A value it cannot
                        // parse leaves Sensitivity unchanged, because the exception is swallowed.
                        try
                        {
                            filter.Sensitivity = float.Parse(hits_required);
                        }
                        catch { }

                        // Loads the server lists, which setPersonalSettings later consults for
                        // rows with an empty color.
                        setServerWideSettings(db, sa_conf_id, filter);
                    }
                    else
                    {
                        if (usrFilters != null)
                        {
                            // Per-mailname settings follow the same rules as the server row: an
                            // empty tag becomes null and an unparsable hits_required keeps the old
                            // sensitivity.
                            ISpamFilterMailname usrFilter = usrFilters[mailname];
                            usrFilter.ModifyHeader = rw_subject_tag.Length > 0 ? rw_subject_tag : null;
                            try
                            {
                                usrFilter.Sensitivity = float.Parse(hits_required);
                            }
                            catch { }

                            setPersonalSettings(db, sa_conf_id, mailname, filter, usrFilter);
                        }
                    }
                }
            }
        }

        // Called once, after all rows are applied, so the filter receives the complete
        // configuration in a single update.
        filter.UpdateConfig();

    }
    #endregion

    #region main
    /// <summary>
    /// Entry point. It installs exception handlers, then either prints usage, lists locales or
    /// languages, or runs one management command chosen by the first argument. It returns 0 when
    /// the command finishes, including when no arguments are given, and 1 when any exception
    /// reaches the catch at the end, after logging it as an error.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        AppDomain currentDomain = AppDomain.CurrentDomain;
        // Handlers are installed before any work starts. SetUnhandledExceptionMode must be called
        // before any Windows Forms window exists; CatchException sends UI-thread exceptions to
        // Application_ThreadException instead of the default dialog.
        currentDomain.UnhandledException += CurrentDomain_UnhandledException;
        Application.ThreadException += Application_ThreadException;
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // Turned on so that command results logged at INFO level, such as the status digit and the
        // listings, appear on the console.
        Log.OutToConsole = true;

        try
        {
            if (args.Length == 0)
            {
                usage();
                return 0;
            }
            else
            {
                // Every branch below compares parser[0] with a command name and reads named values
                // through the parser's indexer. A value that is not given is treated as null by
                // the code that follows.
                CmdArgsParser parser = new CmdArgsParser(args);
                // The two listing commands only read data. They run outside the ExclusiveTask and
                // neither commit nor roll back their transaction.
                if (parser[0] == "--list-locales")
                {
                    IBusinessProvider businessProvider = GetBusinessProvider();
                    ITransaction transaction = businessProvider.CreateTransaction();
                    // The transaction is cast to IClassFactory to obtain the filter. If the cast
                    // fails, the InvalidCastException ends the run with exit code 1.
                    ISpamFilter spamfilter = (ISpamFilter)((IClassFactory)transaction).GetObject(typeof(ISpamFilter));
                    NameValueCollection locales = spamfilter.SupportedLocales;
                    printList(locales);
                }
                else if (parser[0] == "--list-languages")
                {
                    IBusinessProvider businessProvider = GetBusinessProvider();
                    ITransaction transaction = businessProvider.CreateTransaction();
                    ISpamFilter spamfilter = (ISpamFilter)((IClassFactory)transaction).GetObject(typeof(ISpamFilter));
                    NameValueCollection languages = spamfilter.SupportedLanguages;
                    printList(languages);
                }
                else
                {
                    // All changing commands run inside this scope. It is disposed when the switch
                    // completes or throws, before Main's catch runs.
                    using (new ExclusiveTask("ZalnotorSpamFilter"))
                    {
                        IBusinessProvider businessProvider = GetBusinessProvider();
                        ITransaction transaction = businessProvider.CreateTransaction();
                        ISpamFilter spamfilter = (ISpamFilter)((IClassFactory)transaction).GetObject(typeof(ISpamFilter));
                        // Holds the sa-learn operation flag. The three training cases set it and
                        // jump to the shared case. Giving "internal-train-messages" directly
                        // leaves it empty, so no operation flag is passed to sa-learn.
                        string isSpam = "";
                        switch (parser[0])
                        {
                            case "--train-messages-spam":
                                isSpam = "--spam";
                                goto case "internal-train-messages";
                            case "--train-messages-forget":
                                isSpam = "--forget";
                                goto case "internal-train-messages";
                            case "--train-messages-ham":
                                isSpam = "--ham";
                                goto case "internal-train-messages";
                            case "internal-train-messages":
                                {
                                    // A missing --filename gives null and execSaLearn then leaves
                                    // out --folders. The transaction is not committed on this
                                    // path.
                                    string mail_name = parser["--mailname"];
                                    string file_name = parser["--filename"];
                                    execSaLearn(isSpam, mail_name, file_name);
                                    break;
                                }
                            // --start and --stop only change Running and commit. No settings
                            // refresh is requested.
                            case "--start":
                                spamfilter.Running = true;
                                transaction.Commit();
                                break;
                            case "--stop":
                                spamfilter.Running = false;
                                transaction.Commit();
                                break;
                            // Both commands only push the current configuration with UpdateConfig.
                            // Nothing is committed.
                            case "--update":
                            case "--restart":
                                spamfilter.UpdateConfig();
                                break;
                            // Order on this path: provider switch, filter flag, settings refresh,
                            // then commit. The disable case below follows the same order.
                            case "-c":
                            case "--enable-server-filtering":
                                using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                                {
                                    mc.EnableSpamFilter(true);
                                }
                                spamfilter.Enable = true;
                                updateSpamSettings();
                                transaction.Commit();
                                break;
                            case "--disable-server-filtering":
                                using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                                {
                                    mc.EnableSpamFilter(false);
                                }
                                spamfilter.Enable = false;
                                updateSpamSettings();
                                transaction.Commit();
                                break;
                            // Prints "1" or "0" for the running state. Because nothing was
                            // changed, the transaction is rolled back.
                            case "--status":
                            case "--is-spamd-running":
                                {
                                    Log.Write(LogType.INFO, spamfilter.Running ? "1" : "0");
                                    transaction.Rollback();
                                }
                                break;
                            // Here the commit comes before updateSpamSettings, unlike the
                            // server-filtering cases, and the provider rebuilds every user's
                            // filters first.
                            case "--enable-user-configs":
                            case "-C":
                                spamfilter.EnableUserConfigs = true;
                                using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                                {
                                    mc.updateUserFilters();
                                }
                                transaction.Commit();
                                updateSpamSettings();
                                break;
                            case "--disable-user-configs":
                                spamfilter.EnableUserConfigs = false;
                                using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                                {
                                    mc.updateUserFilters();
                                }
                                transaction.Commit();
                                updateSpamSettings();
                                break;
                            // setNames gives the short option's arguments the long names that the
                            // shared case reads, then control jumps there.
                            case "-s":
                                parser.setNames("--sensitivity", "--mailname");
                                goto case "--sensitivity";
                            case "--sensitivity":
                                {
                                    string sensitivity = parser["--sensitivity"];
                                    float _sensitivity;
                                    // An unparsable value is rethrown with a clearer message that
                                    // keeps the original as inner exception, so the run ends with
                                    // exit code 1.
                                    try
                                    {
                                        _sensitivity = float.Parse(sensitivity);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception("Unable parse sensitivity: " + ex.Message, ex);
                                    }

                                    string mailname = parser["--mailname"];
                                    // Without --mailname the server-wide sensitivity changes. With
                                    // it, the per-mailname value changes.
                                    if (mailname == null)
                                    {
                                        spamfilter.Sensitivity = _sensitivity;
                                    }
                                    else
                                    {
                                        // Without the feature, break leaves the switch before
                                        // Commit, so nothing is saved and the run still exits with
                                        // 0.
                                        if (!spamfilter.HasFeature(SpamFilterFeature.SpamFilterServerWide)) break;
                                        spamfilter.MailMames[mailname].Sensitivity = _sensitivity;
                                    }
                                    transaction.Commit();
                                }
                                break;
                            // Both -m and -M map to --modify-header and take the same arguments.
                            case "-m":
                            case "-M":
                                parser.setNames("--modify-header", "--mailname");
                                goto case "--modify-header";
                            case "--modify-header":
                                {
                                    // A missing header becomes "" rather than null, and that empty
                                    // string is stored and also sent to the mail provider as the
                                    // spam subject.
                                    string modify_header = parser["--modify-header"] ?? "";
                                    string mailname = parser["--mailname"];
                                    if (mailname == null)
                                    {
                                        spamfilter.ModifyHeader = modify_header;
                                        using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                                        {
                                            mc.setSpamSubject(modify_header);
                                        }
                                    }
                                    else
                                    {
                                        // Same rule as for sensitivity: without the feature the
                                        // per-mailname change is skipped with no commit and no
                                        // refresh.
                                        if (!spamfilter.HasFeature(SpamFilterFeature.SpamFilterServerWide)) break;
                                        spamfilter.MailMames[mailname].ModifyHeader = modify_header;
                                    }
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            // -a and -A name their arguments and jump to the long cases, in the
                            // same way as -s.
                            case "-a":
                                parser.setNames("--add-to-whitelist", "--mailname");
                                goto case "--add-to-whitelist";
                            case "-A":
                                parser.setNames("--add-to-blacklist", "--mailname");
                                goto case "--add-to-blacklist";
                            case "--add-to-whitelist":
                                {
                                    string patterns = parser["--add-to-whitelist"];
                                    string mailname = parser["--mailname"];
                                    // No --mailname means the server-wide white list. Otherwise it
                                    // is the named mailname's own white list. The black-list cases
                                    // below choose their list the same way.
                                    addToList(patterns, mailname == null ? spamfilter.WhiteList : spamfilter.MailMames[mailname].WhiteList);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--add-to-blacklist":
                                {
                                    string patterns = parser["--add-to-blacklist"];
                                    string mailname = parser["--mailname"];
                                    addToList(patterns, mailname == null ? spamfilter.BlackList : spamfilter.MailMames[mailname].BlackList);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            // -d and -D set names for the delete cases in the same way as -a and
                            // -A.
                            case "-d":
                                parser.setNames("--del-from-whitelist", "--mailname");
                                goto case "--del-from-whitelist";
                            case "-D":
                                parser.setNames("--del-from-blacklist", "--mailname");
                                goto case "--del-from-blacklist";
                            case "--del-from-whitelist":
                                {
                                    string patterns = parser["--del-from-whitelist"];
                                    string mailname = parser["--mailname"];
                                    delFromList(patterns, mailname == null ? spamfilter.WhiteList : spamfilter.MailMames[mailname].WhiteList);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--del-from-blacklist":
                                {
                                    string patterns = parser["--del-from-blacklist"];
                                    string mailname = parser["--mailname"];
                                    delFromList(patterns, mailname == null ? spamfilter.BlackList : spamfilter.MailMames[mailname].BlackList);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            // The unwhite and unblack lists exist only per mailname, so these four
                            // cases throw when --mailname is missing. Only the add cases have
                            // short aliases.
                            case "-u":
                                parser.setNames("--add-to-unwhitelist", "--mailname");
                                goto case "--add-to-unwhitelist";
                            case "--add-to-unwhitelist":
                                {
                                    string patterns = parser["--add-to-unwhitelist"];
                                    string mailname = parser["--mailname"];
                                    if (mailname == null)
                                    {
                                        throw new Exception("Missing required parameter 'mailname'");
                                    }
                                    else
                                    {
                                        addToList(patterns, spamfilter.MailMames[mailname].UnWhiteList);
                                        transaction.Commit();
                                        updateSpamSettings();
                                    }
                                    break;
                                }
                            case "--del-from-unwhitelist":
                                {
                                    string patterns = parser["--del-from-unwhitelist"];
                                    string mailname = parser["--mailname"];
                                    if (mailname == null)
                                    {
                                        throw new Exception("Missing required parameter 'mailname'");
                                    }
                                    else
                                    {
                                        delFromList(patterns, spamfilter.MailMames[mailname].UnWhiteList);
                                        transaction.Commit();
                                        updateSpamSettings();
                                    }
                                    break;
                                }
                            case "-U":
                                parser.setNames("--add-to-unblacklist", "--mailname");
                                goto case "--add-to-unblacklist";
                            case "--add-to-unblacklist":
                                {
                                    string patterns = parser["--add-to-unblacklist"];
                                    string mailname = parser["--mailname"];
                                    if (mailname == null)
                                    {
                                        throw new Exception("Missing required parameter 'mailname'");
                                    }
                                    else
                                    {
                                        addToList(patterns, spamfilter.MailMames[mailname].UnBlackList);
                                        transaction.Commit();
                                        updateSpamSettings();
                                    }
                                    break;
                                }
                            case "--del-from-unblacklist":
                                {
                                    string patterns = parser["--del-from-unblacklist"];
                                    string mailname = parser["--mailname"];
                                    if (mailname == null)
                                    {
                                        throw new Exception("Missing required parameter 'mailname'");
                                    }
                                    else
                                    {
                                        delFromList(patterns, spamfilter.MailMames[mailname].UnBlackList);
                                        transaction.Commit();
                                        updateSpamSettings();
                                    }
                                    break;
                                }
                            // Languages, locales and trusted networks follow the white-list rule:
                            // with no --mailname the server-wide collection changes, otherwise the
                            // named mailname's collection does.
                            case "--add-languages":
                                {
                                    string languages = parser["--add-languages"];
                                    string mailname = parser["--mailname"];
                                    addToList(languages, mailname == null ? spamfilter.Languages : spamfilter.MailMames[mailname].Languages);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--del-languages":
                                {
                                    string languages = parser["--del-languages"];
                                    string mailname = parser["--mailname"];
                                    delFromList(languages, mailname == null ? spamfilter.Languages : spamfilter.MailMames[mailname].Languages);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--add-locales":
                                {
                                    string locales = parser["--add-locales"];
                                    string mailname = parser["--mailname"];
                                    addToList(locales, mailname == null ? spamfilter.Locales : spamfilter.MailMames[mailname].Locales);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--del-locales":
                                {
                                    string locales = parser["--del-locales"];
                                    string mailname = parser["--mailname"];
                                    delFromList(locales, mailname == null ? spamfilter.Locales : spamfilter.MailMames[mailname].Locales);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--add-trusted-networks":
                                {
                                    string trusted_networks = parser["--add-trusted-networks"];
                                    string mailname = parser["--mailname"];
                                    addToList(trusted_networks, mailname == null ? spamfilter.TrustedNetworks : spamfilter.MailMames[mailname].TrustedNetworks);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--del-trusted-networks":
                                {
                                    string trusted_networks = parser["--del-trusted-networks"];
                                    string mailname = parser["--mailname"];
                                    delFromList(trusted_networks, mailname == null ? spamfilter.TrustedNetworks : spamfilter.MailMames[mailname].TrustedNetworks);
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            // Reads the whole file named by --file as the new report text. A
                            // missing --file makes the StreamReader constructor throw, which gives
                            // exit code 1.
                            case "--set-report-text":
                                {
                                    string mailname = parser["--mailname"];
                                    string report_text = "";
                                    using (StreamReader sr = new StreamReader(parser["--file"]))
                                    {
                                        report_text = sr.ReadToEnd();
                                        sr.Close();
                                    }
                                    // Without --mailname the server-wide report text is replaced;
                                    // otherwise only that mailname's text.
                                    if (mailname == null)
                                    {
                                        spamfilter.ReportText = report_text;
                                    }
                                    else
                                    {
                                        spamfilter.MailMames[mailname].ReportText = report_text;
                                    }
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            case "--update-event-settings":
                                {
                                    // With a mailname, only that mailname's languages, locales and
                                    // trusted networks are cleared, and the provider rebuilds that
                                    // one user's filters. Without one, the provider rebuilds all
                                    // user filters and nothing is cleared.
                                    if (parser.Contains("--mailname") && parser["--mailname"] != null)
                                    {
                                        // optimization for mailname change
                                        string mail_name = parser["--mailname"];
                                        spamfilter.MailMames[mail_name].Languages.RemoveAll();
                                        spamfilter.MailMames[mail_name].Locales.RemoveAll();
                                        spamfilter.MailMames[mail_name].TrustedNetworks.RemoveAll();

                                        using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                                        {
                                            mc.updateUserFilters(mail_name);
                                        }
                                    }
                                    else
                                    {
                                        using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
                                        {
                                            mc.updateUserFilters();
                                        }
                                    }
                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            // Takes a comma-separated list of mailnames, skips empty pieces, and
                            // turns filtering off for each one. Example: "x,,y" disables x and y.
                            case "--not-filter-mail-for":
                                {
                                    string mailnames = parser["--not-filter-mail-for"];
                                    string[] mails = mailnames.Split(',');
                                    for (int i = 0; i < mails.Length; i++)
                                    {
                                        string mailname = mails[i];
                                        if (mailname.Length > 0)
                                        {
                                            spamfilter.MailMames[mailname].Enable = false;
                                        }
                                    }

                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            // Same parsing as the previous case, but filtering is turned on for
                            // each listed mailname.
                            case "--filter-mail-for":
                                {
                                    string mailnames = parser["--filter-mail-for"];
                                    string[] mails = mailnames.Split(',');
                                    for (int i = 0; i < mails.Length; i++)
                                    {
                                        string mailname = mails[i];
                                        if (mailname.Length > 0)
                                        {
                                            spamfilter.MailMames[mailname].Enable = true;
                                        }
                                    }

                                    transaction.Commit();
                                    updateSpamSettings();
                                    break;
                                }
                            // Reloads everything from the database through checkSpamSettings, then
                            // commits. No separate settings refresh follows.
                            case "--check":
                                {
                                    checkSpamSettings(spamfilter);
                                    transaction.Commit();
                                    break;
                                }
                            // An unparsable or missing --size is silently ignored, yet the commit
                            // still runs. Example: "--size abc" changes nothing and the run exits
                            // with 0.
                            case "--set-max-spam-size":
                                {
                                    try
                                    {
                                        spamfilter.MaxSpamSize = int.Parse(parser["--size"]);
                                    }
                                    catch { }
                                    transaction.Commit();
                                    break;
                                }
                            // Same rule as max spam size, applied to --threads.
                            case "--set-max-spam-threads":
                                {
                                    try
                                    {
                                        spamfilter.MaxSpamThreads = int.Parse(parser["--threads"]);
                                    }
                                    catch { }
                                    transaction.Commit();
                                    break;
                                }
                            // The rename and remove commands work on the per-user config folders
                            // and Bayes data only. They never commit the transaction.
                            case "--rename-domain":
                                {
                                    // --rename-domain --old-name example --new-name new_example
                                    string oldName = parser["--old-name"];
                                    string newName = parser["--new-name"];
                                    renameDomain(oldName, newName);
                                    break;
                                }
                            case "--rename-mailname":
                                {
                                    // --rename-mailname --domain-name example --old-mailname user-old --new-mailname user-new
                                    string domainName = parser["--domain-name"];
                                    string oldName = parser["--old-mailname"];
                                    string newName = parser["--new-mailname"];
                                    renameMailname(domainName, oldName, newName);
                                    break;
                                }
                            case "--remove-mailname":
                                {
                                    // --remove-mailname --mailname user-old
                                    string mailname = parser["--mailname"];
                                    removeMailname(mailname);
                                    break;
                                }
                            // Any unknown command throws, so the run logs the error and returns 1.
                            default:
                                throw new Exception("Unexpected parameter " + args[0]);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Every failure inside the try ends here: the exception is logged as an error and Main
            // returns exit code 1.
            Log.Write(LogType.ERROR, ex);
            return 1;
        }
        return 0;
    }
    #endregion

    #region Write log
    /// <summary>
    /// Writes an exception to the log with console output switched off for that one call. The
    /// finally block restores the previous flag even if Log.Write throws.
    /// </summary>
    private static void WriteExceptionOnlyToLog(LogType type, Exception ex)
    {
        bool writeToConsole = Log.OutToConsole;
        try
        {
            Log.OutToConsole = false;
            Log.Write(type, ex);
        }
        finally
        {
            Log.OutToConsole = writeToConsole;
        }
    }

    /// <summary>
    /// Same pattern as the exception helper, for a plain message.
    /// </summary>
    private static void WriteMessasgeOnlyToLog(LogType type, string message)
    {
        bool writeToConsole = Log.OutToConsole;
        try
        {
            Log.OutToConsole = false;
            Log.Write(type, message);
        }
        finally
        {
            Log.OutToConsole = writeToConsole;
        }
    }

    #endregion

    #region Handlers
    /// <summary>
    /// Prints the exception's message and source to the console. Under CatchException mode the
    /// process keeps running after this handler.
    /// </summary>
    static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
        Console.WriteLine(e.Exception.Message);
        Console.WriteLine(e.Exception.Source);
    }

    /// <summary>
    /// Prints the full exception text. This handler receives exceptions that nothing else caught.
    /// </summary>
    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Console.Write(e.ExceptionObject.ToString());
    }
    #endregion

    #region SpamAssassin
    /// <summary>
    /// Runs sa-learn under Perl in taint and warning mode, with the user name, the user_prefs file
    /// in that user's config folder, the site config file, the operation flag and an optional
    /// --folders argument. Every value except the fixed operation flag is escaped. A non-zero exit
    /// code throws with stdout and stderr joined; otherwise stdout is printed. Example: operation
    /// "--spam" with no file name ends the line with a space instead of --folders.
    /// </summary>
    static void execSaLearn(string operation, string mail_name, string file_name)
    {
        string configDir = PSAConfig.SpamFilterUserConfigsPath;
        // The prefs path is built from this folder, so training fails early when it is not
        // configured.
        if (string.IsNullOrEmpty(configDir))
        {
            throw new Exception("Unable to train spamassasin: SpamFilterUserConfigsPath is empty");
        }
        string user_prefiles = Path.Combine(configDir, mail_name, "user_prefs");
        string sa_config_file = MailProviderProxy.MailProviderProxy.SpamFilterSiteConfigsFile();

        string perl_exe = Path.Combine(PSAConfig.ZalnotorPerlDirectory, "bin", "perl.exe");
        string perl_args = " -T -w " + ExecUtils.escapeCmdArgument(Path.Combine(PSAConfig.SpamAssassinDirectory, "bin", "sa-learn"))
                          + " " + ExecUtils.escapeCmdArgument("--username=" + mail_name)
                          + " " + ExecUtils.escapeCmdArgument("--prefs-file=" + user_prefiles)
                          + " " + ExecUtils.escapeCmdArgument("--config-file=" + sa_config_file)
                          + " " + operation
                          + " " + (file_name != null ? ExecUtils.escapeCmdArgument("--folders=" + file_name) : "");
        UtilExecutionResult result = psa.execBinUtil(perl_exe, perl_args, PSAConfig.ProductPrivateTempDirectory);
        if (result.ExitCode != 0)
        {
            throw new Exception("Unable to train spamassasin: " + result.StdOut + result.StdErr);
        }
        else
        {
            System.Console.WriteLine(result.StdOut);
        }
    }

    /// <summary>
    /// Dumps a user's Bayes database with sa-learn --backup, with output directed to dumpFile on
    /// the command line. Unlike import and clear it runs through ExecUtils.execExtUtil without -w
    /// and reports OutputString on failure.
    /// </summary>
    static void exportBayesDb(string mailName, string dumpFile)
    {
        StringBuilder arguments = new StringBuilder("-T");
        arguments.Append(" " + ExecUtils.escapeCmdArgument(Path.Combine(PSAConfig.SpamAssassinDirectory, "bin", "sa-learn")));
        arguments.Append(" --backup");
        arguments.Append(" " + ExecUtils.escapeCmdArgument("--username=" + mailName));
        arguments.Append(" > " + ExecUtils.escapeCmdArgument(dumpFile));

        ExecUtils.ExecResult result = ExecUtils.execExtUtil(Path.Combine(PSAConfig.ZalnotorPerlDirectory, "bin", "perl.exe"), arguments.ToString());
        if (result.ExitCode != 0)
        {
            throw new Exception(string.Format("Unable to export user {0} bayes database: {1}", mailName, result.OutputString));
        }
    }

    /// <summary>
    /// Loads a dump produced by exportBayesDb into the given user's Bayes database with --restore.
    /// A non-zero exit code throws with stderr.
    /// </summary>
    static void importBayesDb(string mailName, string dumpFile)
    {
        StringBuilder arguments = new StringBuilder("-T -w");
        arguments.Append(" " + ExecUtils.escapeCmdArgument(Path.Combine(PSAConfig.SpamAssassinDirectory, "bin", "sa-learn")));
        arguments.Append(" " + ExecUtils.escapeCmdArgument("--restore=" + dumpFile));
        arguments.Append(" " + ExecUtils.escapeCmdArgument("--username=" + mailName));

        UtilExecutionResult result = psa.execBinUtil(Path.Combine(PSAConfig.ZalnotorPerlDirectory, "bin", "perl.exe"), arguments.ToString(), PSAConfig.ProductPrivateTempDirectory);
        if (result.ExitCode != 0)
        {
            throw new Exception(string.Format("Unable to import user {0} bayes database: {1}", mailName, result.StdErr));
        }
    }

    /// <summary>
    /// Wipes the given user's Bayes database with sa-learn --clear. A non-zero exit code throws
    /// with stderr.
    /// </summary>
    static void clearBayesDb(string mailName)
    {
        StringBuilder arguments = new StringBuilder("-T -w");
        arguments.Append(" " + ExecUtils.escapeCmdArgument(Path.Combine(PSAConfig.SpamAssassinDirectory, "bin", "sa-learn")));
        arguments.Append(" --clear");
        arguments.Append(" " + ExecUtils.escapeCmdArgument("--username=" + mailName));

        UtilExecutionResult result = psa.execBinUtil(Path.Combine(PSAConfig.ZalnotorPerlDirectory, "bin", "perl.exe"), arguments.ToString(), PSAConfig.ProductPrivateTempDirectory);
        if (result.ExitCode != 0)
        {
            throw new Exception(string.Format("Unable to clean user {0} bayes database: {1}", mailName, result.StdErr));
        }
    }

    /// <summary>
    /// Moves Bayes data by export, import and clear, in that order. The source is cleared only
    /// after the import succeeds, so a failed import leaves the source data in place. The temporary
    /// dump is deleted in finally, whatever happens.
    /// </summary>
    static void moveBayesDb(string srcMailName, string dstMailName)
    {
        string tempfile = FileUtils.CreateUniqueName(Path.Combine(PSAConfig.ProductPrivateTempDirectory, "bayes"), ".dump");
        try
        {
            exportBayesDb(srcMailName, tempfile);
            importBayesDb(dstMailName, tempfile);
            clearBayesDb(srcMailName);
        }
        finally
        {
            LongPath.File.Delete(tempfile);
        }
    }
    #endregion

    /// <summary>
    /// Signals a named event. The AutoResetEvent's own handle is closed first and replaced with the
    /// handle from CreateEvent, which is auto-reset and created signaled. Set is then called, and
    /// disposal closes the swapped-in handle.
    /// </summary>
    static void SetEvent(string name)
    {
        using (AutoResetEvent evnt = new AutoResetEvent(false))
        {
            evnt.Close();
            evnt.Handle = CreateEvent(IntPtr.Zero, false, true, name);
            evnt.Set();
        }
    }

    /// <summary>
    /// Opens a mail provider proxy for one call and disposes it right away. Each command that needs
    /// a refresh calls this once.
    /// </summary>
    static void updateSpamSettings()
    {
        using (MailProviderProxy.MailProviderProxy mc = MailProviderProxy.MailProviderProxy.getMailProvider())
        {
            mc.updateSpamSettings();
        }
    }

    /// <summary>
    /// Renames every user folder ending in "@" plus the old domain name to the same user part with
    /// the new domain, then moves that user's Bayes data. It returns silently when the config
    /// folder is not set or does not exist. A failed folder move throws and stops the remaining
    /// renames, while a failed Bayes move is only logged as a warning.
    /// </summary>
    static void renameDomain(string oldName, string newName)
    {
        // Rename user's folders
        string configDir = PSAConfig.SpamFilterUserConfigsPath;
        if (string.IsNullOrEmpty(configDir) || !LongPath.Directory.Exists(configDir))
        {
            return;
        }

        string[] desren = LongPath.Directory.GetDirectories(configDir, "*@" + oldName);
        foreach (string der in desren)
        {
            string dename = Path.GetFileName(der); // username@oldName
            int idx = dename.IndexOf('@'); // !!!! username can contain '@' symbol
            // Example: a folder named "x@old" renamed to domain "new" gives user part "x", folder
            // "x@new", and Bayes data moved from "x@old" to "x@new".
            string username = dename.Substring(0, idx); // username
            LongPath.Directory.Move(der, Path.Combine(configDir, username + "@" + newName));

            // move bayes db
            try
            {
                moveBayesDb(dename, username + "@" + newName);
            }
            catch(Exception e)
            {
                Log.Write(LogType.WARNING, e);
            }
        }
    }

    /// <summary>
    /// Renames one user folder inside a domain and then moves its Bayes data. A missing config
    /// folder returns silently, and a missing source folder logs a warning and returns. An existing
    /// target folder is deleted before the move.
    /// </summary>
    static void renameMailname(string domainName, string oldName, string newName)
    {
        string configDir = PSAConfig.SpamFilterUserConfigsPath;
        if (string.IsNullOrEmpty(configDir) || !LongPath.Directory.Exists(configDir))
        {
            return;
        }

        string oldDir = Path.Combine(configDir, oldName + "@" + domainName);
        if (!LongPath.Directory.Exists(oldDir))
        {
            Log.Write(LogType.WARNING, String.Format("Directory '{0}' does not exist", oldDir));
            return;
        }
        string newDir = Path.Combine(configDir, newName + "@" + domainName);
        if (LongPath.Directory.Exists(newDir))
        {
            Log.Write(LogType.WARNING, String.Format("Directory '{0}' already exist, it will be removed", newDir));
            LongPath.Directory.Delete(newDir);
        }
        LongPath.Directory.Move(oldDir, newDir);

        // move bayes db
        try
        {
            // As in renameDomain, a failed Bayes move is logged and does not undo the folder
            // rename.
            moveBayesDb(oldName + "@" + domainName, newName + "@" + domainName);
        }
        catch(Exception e)
        {
            Log.Write(LogType.WARNING, e);
        }
    }

    /// <summary>
    /// Deletes a user's config folder and then clears that user's Bayes database. The argument is
    /// the full folder name, as in "x@dom". A missing folder logs a warning and returns before the
    /// Bayes step, and a failed clear is only logged.
    /// </summary>
    static void removeMailname(string mailName)
    {
        string configDir = PSAConfig.SpamFilterUserConfigsPath;
        if (string.IsNullOrEmpty(configDir) || !LongPath.Directory.Exists(configDir))
        {
            return;
        }

        string userDir = Path.Combine(configDir, mailName);
        if (!LongPath.Directory.Exists(userDir))
        {
            Log.Write(LogType.WARNING, String.Format("Directory '{0}' does not exist", userDir));
            return;
        }
        LongPath.Directory.Delete(userDir);

        // clear bayes db
        try
        {
            clearBayesDb(mailName);
        }
        catch (Exception e)
        {
            Log.Write(LogType.WARNING, e);
        }
    }

    /// <summary>
    /// Prints the command names and short aliases without their parameters. Main calls it when no
    /// arguments are given and then returns 0.
    /// </summary>
    public static void usage()
    {
        Console.WriteLine("spammng commands");
        Console.WriteLine("Commands:");
        Console.WriteLine("    --enable-server-filtering");
        Console.WriteLine("    --enable-server-filtering");
        Console.WriteLine("    --disable-server-filtering");
        Console.WriteLine("    --is-spamd-running");
        Console.WriteLine("    --enable-user-configs");
        Console.WriteLine("    --disable-user-configs");
        Console.WriteLine("    --sensitivity");
        Console.WriteLine("    --modify-header");
        Console.WriteLine("    --add-to-whitelist");
        Console.WriteLine("    --add-to-blacklist");
        Console.WriteLine("    --del-from-whitelist");
        Console.WriteLine("    --del-from-blacklist");
        Console.WriteLine("    --add-to-unwhitelist");
        Console.WriteLine("    --del-from-unwhitelist");
        Console.WriteLine("    --add-to-unblacklist");
        Console.WriteLine("    --del-from-unblacklist");
        Console.WriteLine("    --add-languages");
        Console.WriteLine("    --del-languages");
        Console.WriteLine("    --add-locales");
        Console.WriteLine("    --del-locales");
        Console.WriteLine("    --add-trusted-networks");
        Console.WriteLine("    --del-trusted-networks");
        Console.WriteLine("    --set-report-text");
        Console.WriteLine("    --not-filter-mail-for");
        Console.WriteLine("    --filter-mail-for");
        Console.WriteLine("    --list-locales");
        Console.WriteLine("    --list-languages");
        Console.WriteLine("    --start");
        Console.WriteLine("    --stop");
        Console.WriteLine("    --restart");
        Console.WriteLine("    --update");
        Console.WriteLine("    --check");
        Console.WriteLine("    --set-max-spam-size");
        Console.WriteLine("    --set-max-spam-threads");
        Console.WriteLine("    -c = --enable-server-filtering");
        Console.WriteLine("    -C = --enable-user-configs");
        Console.WriteLine("    -s = --sensitivity");
        Console.WriteLine("    -m = --modify-header");
        Console.WriteLine("    -a = --add-to-whitelist");
        Console.WriteLine("    -A = --add-to-blacklist");
        Console.WriteLine("    -d = --del-from-whitelist");
        Console.WriteLine("    -D = --del-from-blacklist");
        Console.WriteLine("    -u --add-to-unwhitelist");
        Console.WriteLine("    -U = --add-to-unblacklist");
    }
}
