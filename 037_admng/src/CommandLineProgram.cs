/*
 * Command-line front end that turns one admng invocation into one AdManager call. Main reads the
 * domain name, login and password by option name, builds an AdManager from them, then picks the
 * operation from the argument at index 4 and reads that operation's own options before calling it.
 * Any exception, from a malformed boolean option, an unknown command or the directory operation
 * itself, is written to the log and becomes exit code 1; success and the help screen return 0.
 */
using System;
using psacommon;

namespace admng
{
    class CommandLineProgram
    {
        /// <summary>
        /// Returns the process exit code: 0 after help or a completed command, 1 after any
        /// exception.
        /// </summary>
        static int Main(string[] args)
        {
            // Makes Log.Write in the catch below print to the console, so errors reach the user of
            // the tool.
            Log.OutToConsole = true;

            try
            {
                CmdArgsParser cmdargs = new CmdArgsParser(args);

                // No arguments at all, or -h/--help as the very first argument, prints the help
                // and exits with 0 before any credentials are read.
                if (cmdargs.Count == 0 || cmdargs[0] == "-h" || cmdargs[0] == "--help")
                {
                    Usage();
                    return 0;
                }

                string domainName = cmdargs["--domain-name"];
                string domainLogin = cmdargs["--domain-login"];
                string domainPassword = cmdargs["--domain-password"];

                // Only stores the credentials; no directory connection is made until a command
                // method runs.
                AdManager admng = new AdManager(domainName, domainLogin, domainPassword);
                // The command is taken by position, not by name: index 4 is the fifth argument,
                // after the three domain options and the user or group name, so the order shown in
                // Usage is required.
                switch (cmdargs[4])
                {
                    case "--add-user":
                        {
                            string userName = cmdargs["--user-name"];
                            string userPassword = cmdargs["--user-password"];
                            // Optional options fall back to "", which AddUser treats as "leave
                            // unset".
                            string userComment = cmdargs.Contains("--user-comment") ? cmdargs["--user-comment"] : "";
                            string userHomedir = cmdargs.Contains("--user-homedir") ? cmdargs["--user-homedir"] : "";
                            // Unlike the other optional options this one defaults to "true", so
                            // new users cannot change their password unless false is passed.
                            string user_cannot_change_password_str = cmdargs.Contains("--user-cannot-change-password") ? cmdargs["--user-cannot-change-password"] : "true";
                            bool bUserCannotChangePassword;
                            // Boolean.TryParse accepts only true or false, ignoring case and
                            // surrounding spaces; a value such as "yes" or "1" stops the command
                            // with exit code 1.
                            if (!Boolean.TryParse(user_cannot_change_password_str, out bUserCannotChangePassword))
                                throw new Exception("Incorrect boolean format in '--user-cannot-change-password' parameter");
                            string userFullname = cmdargs.Contains("--user-fullname") ? cmdargs["--user-fullname"] : "";

                            admng.AddUser(userName, userPassword, userComment, userHomedir, bUserCannotChangePassword, userFullname);
                            break;
                        }
                    case "--allow-user-rdp-logon":
                        {
                            string userName = cmdargs["--user-name"];
                            string enable_str = cmdargs["--allow"];
                            Boolean enable;
                            if (!Boolean.TryParse(enable_str, out enable))
                                throw new Exception("Incorrect boolean format in '--allow' parameter");

                            admng.allowUserRDPLogon(userName, enable);
                            break;
                        }
                    case "--get-user-rdp-logon":
                        {
                            string userName = cmdargs["--user-name"];

                            // The value goes to standard output on its own line so a calling
                            // script can read it; it is 1 or 0 as returned by getUserRDPLogon.
                            int allowLogon = admng.getUserRDPLogon(userName);
                            Console.WriteLine(allowLogon.ToString());
                            break;
                        }
                    case "--rename-user":
                        {
                            // The current name comes from the same --user-name option every user
                            // command uses; the new one comes from --new-user-name.
                            string oldUserName = cmdargs["--user-name"];
                            string newUserName = cmdargs["--new-user-name"];

                            admng.RenameUser(oldUserName, newUserName);
                            break;
                        }
                    case "--enable-user":
                        {
                            string userName = cmdargs["--user-name"];
                            string enable_str = cmdargs["--enable"];
                            bool enable;
                            if (!Boolean.TryParse(enable_str, out enable))
                                throw new Exception("Incorrect boolean format in '--enable' parameter");

                            admng.EnableUser(userName, enable);
                            break;
                        }
                    case "--remove-user":
                        {
                            string userName = cmdargs["--user-name"];
                            admng.RemoveUser(userName);
                            break;
                        }
                    case "--set-user-homedir":
                        {
                            string userName = cmdargs["--user-name"];
                            string userHomedir = cmdargs["--new-user-homedir"];

                            admng.SetUserHome(userName, userHomedir);
                            break;
                        }
                    case "--set-user-password":
                        {
                            string userName = cmdargs["--user-name"];
                            string userPassword = cmdargs["--new-user-password"];

                            admng.SetUserPassword(userName, userPassword);
                            break;
                        }
                    case "--set-user-fullname":
                        {
                            string userName = cmdargs["--user-name"];
                            string userFullname = cmdargs["--new-user-fullname"];

                            admng.SetUserFullname(userName, userFullname);
                            break;
                        }
                    case "--set-user-comment":
                        {
                            string userName = cmdargs["--user-name"];
                            string userComment = cmdargs["--new-user-comment"];

                            // An empty --new-user-comment clears the description, because
                            // SetUserComment turns "" into null.
                            admng.SetUserComment(userName, userComment);
                            break;
                        }
                    case "--set-user-flag-cannot-change-password":
                        {
                            string userName = cmdargs["--user-name"];

                            admng.SetUserFlagCannotChangePassword(userName);
                            break;
                        }
                    case "--set-user-flag-password-never-expires":
                        {
                            string userName = cmdargs["--user-name"];

                            admng.SetUserFlagPasswordNeverExpires(userName);
                            break;
                        }
                    case "--add-group":
                        {
                            string groupName = cmdargs["--group-name"];
                            // A missing --group-comment means AddGroup leaves the description
                            // unset.
                            string groupComment = cmdargs.Contains("--group-comment") ? cmdargs["--group-comment"] : "";
                            admng.AddGroup(groupName, groupComment);
                            break;
                        }
                    case "--rename-group":
                        {
                            string oldGroupName = cmdargs["--group-name"];
                            string newGroupName = cmdargs["--new-group-name"];

                            admng.RenameGroup(oldGroupName, newGroupName);
                            break;
                        }
                    case "--remove-group":
                        {
                            string groupName = cmdargs["--group-name"];
                            admng.RemoveGroup(groupName);
                            break;
                        }
                    case "--add-group-member":
                        {
                            string groupName = cmdargs["--group-name"];
                            // --member-name is passed as the user name and is looked up by
                            // sAMAccountName inside the group's context.
                            string memberName = cmdargs["--member-name"];

                            admng.AddGroupMember(groupName, memberName);
                            break;
                        }
                    case "--remove-group-member":
                        {
                            string groupName = cmdargs["--group-name"];
                            string memberName = cmdargs["--member-name"];

                            admng.RemoveGroupMember(groupName, memberName);
                            break;
                        }
                    default:
                        // An unrecognised word at index 4, including a misplaced option, ends up
                        // here and is reported through the catch with exit code 1.
                        throw new Exception("Unexpected command: '" + cmdargs[4] + "'");
                }
            }
            catch (Exception ex)
            {
                // The exception written here already carries the AdManager method name and
                // arguments when it came from a directory operation.
                Log.Write(LogType.error, ex);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Prints the option reference; the first line gives the positional order Main depends on:
        /// credentials, then the name, then the command and its options.
        /// </summary>
        public static void Usage()
        {
            Console.WriteLine("admng <domain credentials> <user name|group name> <user management command|group management command>");
            Console.WriteLine("Domain credentials:");
            Console.WriteLine("    --domain-name=<domain DNS> --domain-login=<login> --domain-password=<password>");
            Console.WriteLine("User or group name:");
            Console.WriteLine("    --user-name=<user name>");
            Console.WriteLine("    --group-name=<group name>");
            Console.WriteLine("User management commands:");
            // Options in square brackets are optional; only --user-cannot-change-password has a
            // default other than empty.
            Console.WriteLine("    --add-user --user-password=<user password> [--user-comment=<user description>] [--user-homedir=<home dir>] [--user-cannot-change-password=<true(default)/false>] [--user-fullname=<full name>]");
            Console.WriteLine("    --allow-user-rdp-logon --allow=<true/false>");
            Console.WriteLine("    --get-user-rdp-logon");
            Console.WriteLine("    --rename-user --new-user-name=<new name>");
            Console.WriteLine("    --enable-user --enable=<true/false>");
            Console.WriteLine("    --remove-user");
            Console.WriteLine("    --set-user-homedir --new-user-homedir=<home dir>");
            Console.WriteLine("    --set-user-password --new-user-password=<user password>");
            Console.WriteLine("    --set-user-fullname --new-user-fullname=<full name>");
            Console.WriteLine("    --set-user-comment --new-user-comment=<user description>");
            Console.WriteLine("    --set-user-flag-cannot-change-password");
            Console.WriteLine("    --set-user-flag-password-never-expires");
            Console.WriteLine("Group management commands:");
            Console.WriteLine("    --add-group [--group-comment=<group description>]");
            Console.WriteLine("    --rename-group --new-group-name=<new name>");
            Console.WriteLine("    --remove-group");
            Console.WriteLine("    --add-group-member --member-name=<user name>");
            Console.WriteLine("    --remove-group-member --member-name=<user name>");
        }
    }
}
