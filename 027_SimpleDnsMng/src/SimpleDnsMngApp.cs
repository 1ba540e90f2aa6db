/*
 * Parses the command-line arguments and either prints usage or tests a DNS server connection by
 * requesting its zone list. Any exception is logged and gives exit code 1; otherwise the exit code
 * is 0.
 */
using System;
using JHSoftware.SimpleDNSPlus;
using psacommon;

namespace SimpleDnsMng
{
    class SimpleDnsMngApp
    {

        public SimpleDnsMngApp()
        {

        }

        public void run(string[] args)
        {
            CmdArgsParser o = new CmdArgsParser(args);
            // With no arguments, usage is printed and the exit code stays 0.
            if (o.Count == 0)
            {
                usage();
                return;
            }
            // The first argument selects the command, and the options are then looked up by name.
            switch(o[0])
            {
                case "--check-connection":
                    checkConnection(o["--ip"], o["--port"], o["--password"]);
                break;

                case "--help":
                    usage();
                break;

                default:
                    // Main catches and logs this, then returns 1.
                    throw new Exception($"Unexpected command {o[0]}");
            }
        }

        private void checkConnection(string ip, string port, string password)
        {
            // Convert.ToInt32 throws FormatException for a non-numeric port, and a missing (null)
            // port becomes 0.
            var conn = new Connection(ip, Convert.ToInt32(port), password);
            // The zone list is discarded, so success simply means this call did not throw.
            conn.GetZoneList();
        }

        private void usage()
        {
            Console.WriteLine("Usage: SimpleDnsMng <command> [OPTIONS]");
            Console.WriteLine("");
            Console.WriteLine("Commands:");
            Console.WriteLine("--check-connection --ip=<ip> --port=<port> --password=<password>");
            Console.WriteLine("--help");
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Log.OutToConsole = true;
            var app = new SimpleDnsMngApp();
            try
            {
                app.run(args);
            }
            catch (Exception e)
            {
                Log.Write(LogType.ERROR, e);
                return 1;
            }
            return 0;
        }
    }
}
