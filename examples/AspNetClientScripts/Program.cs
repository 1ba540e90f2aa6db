// Example of ASP.NET's client scripts (029): checks whether a site's folder holds the client
// scripts of a framework version (its ASP.NETClientFiles), installs them there and checks again.
//   AspNetClientScripts SITE_FOLDER [SCRIPT_PATH [VERSION]]
//   AspNetClientScripts var/vhosts/example.test /aspnet_client 4.0
using System;
using System.IO;
using ASPNETConfigure;

static class Program
{
    static void Main(string[] args)
    {
        string siteRoot = Path.GetFullPath(args[0]);
        string scriptPath = args.Length > 1 ? args[1] : "/aspnet_client";
        Version version = new Version(args.Length > 2 ? args[2] : "4.0");

        Console.WriteLine("{0} -> {1}", ASPNETClientScripts.getSourcePath(version), ASPNETClientScripts.getDestinationPath(siteRoot, scriptPath, version));
        Console.WriteLine("installed: {0}", ASPNETClientScripts.checkClientScripts(siteRoot, scriptPath, version));
        ASPNETClientScripts.installClientScripts(siteRoot, scriptPath, version);
        Console.WriteLine("installed: {0}", ASPNETClientScripts.checkClientScripts(siteRoot, scriptPath, version));
    }
}
