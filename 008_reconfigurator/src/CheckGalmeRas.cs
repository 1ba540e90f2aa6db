/*
 * Builds a list of expected Windows services from configuration registry values and package keys,
 * then walks it so each service is registered, set to start automatically, points at an existing
 * executable and is running. The "named" service is instead disabled and stopped when the
 * DisableBind value is nonzero. The nested ServiceInfo holds a service's names, expected path and
 * arguments, and builds the quoted command line used when creating or repairing it. Progress
 * advances one step per service plus one final step for websrvmng.exe. Cancellation is checked
 * before each service, and failures are logged and shown without stopping the loop.
 */
namespace reconfigurator
{
   using System;
   using System.Windows.Forms;
   using System.ServiceProcess;
   using System.Text;
   using Microsoft.Win32;
   using System.Collections;

   [ZalnotorCheck("Zalnotor Services", "Checks and corrects registration, paths and file names, and startup types of Zalnotor services.")]
   class CheckGalmeRas: IZalnotorCheck
   {
      private SystemChecks parent;
      bool readOnly;
      /// <summary>
      /// An empty string comes back when the prefix is null or empty, so a missing install
      /// directory gives an empty Path; Run later treats that as an unknown path and reports it
      /// rather than building a relative one.
      /// </summary>
      static string PathCombine(string pref, string postf)
      {
         if (null == pref || 0 >= pref.Length)
         {
            return "";
         }
         return psaobsolete.FileUtility.LongPathName(pref, postf);
      }

      /// <summary>
      /// The three-argument constructor chains to the four-argument one with empty arguments, so
      /// services built that way produce a bare quoted path from ImagePath.
      /// </summary>
      class ServiceInfo
      {
         public ServiceInfo(string name, string pubname, string path): this(name, pubname, path, "")
         {
         }

         string serviceName = "";
         string publicName = "";
         string path = "";
         string args = "";

         public ServiceInfo(string name, string pubname, string _path, string _args)
         {
            serviceName = name;
            publicName = pubname;
            path = _path;
            args = _args;
         }
         public string ServiceName
         {
            get 
            {
               return serviceName;
            }
         }
         public string PublicName
         {
            get 
            {
               return publicName;
            }
         }
         public string Path
         {
            get
            {
               return path;
            }
         }
         public string Args
         {
            get
            {
               return args;
            }
         }
         /// <summary>
         /// Quoted path plus a space and the arguments, for example "\"C:\\x\\plesksrv.exe\" -run"; with no
         /// arguments it is the quoted path alone.
         /// </summary>
         public string ImagePath
         {
            get
            {
               // With empty arguments only the quoted path is returned, so no trailing space ends
               // up in the registered command line.
               if (0 >= Args.Length)
               {
                  return "\"" + Path + "\"";
               }
               StringBuilder res = new StringBuilder("\"" + Path + "\"");
               res.Append(" ");
               res.Append(Args);
               return res.ToString();
            }
         }
      }

      public CheckGalmeRas(SystemChecks form)
      {
         this.parent = form;
      }

      public bool ReadOnly
      {
         get
         {
            return readOnly;
         }
         set
         {
            readOnly = value;
         }
      }

    	public bool Run()
      {
         ArrayList services = new ArrayList();
         // The database service is expected only when the provider name equals "MySQL" and the
         // host equals "localhost", both ignoring case; each lookup defaults to that value, so a
         // missing registry value counts as a local database.
         if (0 == String.Compare("MySQL", (string)Reconfigurator.zalnotorConfigKey.GetValue("ZALNOTOR_DATABASE_PROVIDER_NAME", "MySQL"), true) && 0 == String.Compare("localhost", (string)Reconfigurator.zalnotorConfigKey.GetValue("MySQL_DB_HOST", "localhost"), true))
         {
            services.Add(new ServiceInfo(Reconfigurator.MySQLServiceName, "Zalnotor SQL Server", PathCombine(SystemChecks.MySqlPath, "bin\\" + Reconfigurator.MySQLServiceExe)));
         }

         // The management service is always added; with "-run" its ImagePath becomes the quoted
         // executable path followed by " -run".
         services.Add(new ServiceInfo("plesksrv", "Zalnotor Management Service", PathCombine((string)Reconfigurator.zalnotorConfigKey.GetValue("PRODUCT_ROOT_D"), "admin\\bin\\plesksrv.exe"), "-run"));

         // CreateSubKey opens the package key, creating it if absent, and GetValue("") reads its
         // default value; an absent default compares unequal, so no mail services are added.
         using (RegistryKey keyPackMailServer = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Zalnotor\\PSA Config\\Config\\Packages\\mailserver"))
         {
            // Mail services need both the matching package name and a non-empty install directory;
            // the POPPASSD entry is built from the product root instead of that directory.
            if (0 == String.Compare("mailenable", (string)keyPackMailServer.GetValue(""), true) && 0 < SystemChecks.MailEnableInstDir.Length)
            {
               services.Add(new ServiceInfo("MELCS", "MailEnable List Connector", PathCombine(SystemChecks.MailEnableInstDir, "bin\\MELSC.EXE")));
               services.Add(new ServiceInfo("MEMTAS", "MailEnable Mail Transfer Agent", PathCombine(SystemChecks.MailEnableInstDir, "bin\\MEMTA.EXE")));
               services.Add(new ServiceInfo("MEPOCS", "Zalnotor Postoffice Connector", PathCombine(SystemChecks.MailEnableInstDir, "bin\\MEPOC.EXE")));
               services.Add(new ServiceInfo("MEPOPS", "Zalnotor POP Service", PathCombine(SystemChecks.MailEnableInstDir, "bin\\MEPOPS.EXE")));
               services.Add(new ServiceInfo("MESMTPCS", "Zalnotor SMTP Connector", PathCombine(SystemChecks.MailEnableInstDir, "bin\\MESMTPC.EXE")));
               services.Add(new ServiceInfo("POPPASSD", "Zalnotor PopPass Service", PathCombine((string)Reconfigurator.zalnotorConfigKey.GetValue("PRODUCT_ROOT_D"), "admin\\bin\\PopPassD.exe"), "-run"));
            }
         }
         // The DNS entry follows the same pattern: the package default value must name "bind" and
         // the install directory must be non-empty.
         using (RegistryKey keyPackDNSServer = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Zalnotor\\PSA Config\\Config\\Packages\\dnsserver"))
         {
            if (0 == String.Compare("bind", (string)keyPackDNSServer.GetValue(""), true) && 0 < SystemChecks.NamedInstDir.Length)
            {
               services.Add(new ServiceInfo("named", "ISC BIND", PathCombine(SystemChecks.NamedInstDir, "bin\\named.exe")));
            }
         }

         // The range is one step per service plus one for websrvmng.exe; with three services it is
         // 4, and task_number reaches 4 only when nothing is canceled.
         this.parent.StartProgress(services.Count + 1);
         // count tallies successful sub-steps (start mode, path, creation, start, website), not
         // services, so it serves only to tell whether anything succeeded.
         int count = 0, task_number = 0;
         bool disableBind = false;
         // Any failure reading DisableBind, such as a missing value whose null cannot be unboxed
         // to int, leaves disableBind false, so "named" is handled like every other service.
         try
         {
            if (null != Reconfigurator.zalnotorConfigKey)
            {
               disableBind = 0 != (int)Reconfigurator.zalnotorConfigKey.GetValue("DisableBind");
            }
         }
         catch
         {
         }

         try
         {
            foreach (ServiceInfo serviceInfo in services)
            {
               // A break here skips the remaining services and, through the check after the loop,
               // the website step as well.
               if (this.parent.Canceled)
               {
                  break;
               }
               this.parent.Progress(++task_number);
               // A null controller sends the service down the registration branch below instead of
               // the repair branch.
               ServiceController controller = ServiceMng.Controller(serviceInfo.ServiceName);
               try
               {
                  // cервис имеется в системе
                  if (null != controller)
                  {
                     // Every service except "named" is set to automatic start; "named" is too
                     // unless disableBind is set, in which case the else branch disables and stops
                     // it.
                     if (0 != String.Compare("named", serviceInfo.ServiceName, true) || false == disableBind)
                     {
                        try
                        {
                           // устанавливаем начала чмн-запуска
                           ServiceMng.ChangeSeviceStartMode(serviceInfo.ServiceName, ServiceMng.SERVICE_AUTO_START);
                           count++;
                        }
                        catch (Exception ex)
                        {
                           try
                           {
                              Reconfigurator.AddToLog(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                           }
                           catch
                           {
                           }
                           this.parent.AddMessage(SystemChecks.MessageType.Exclamation, ex.Message);
                        }
                     }
                     else
                     {
                        try
                        {
                           // After a successful disable and stop, continue skips the path check
                           // and the start attempt; if either call throws, execution falls through
                           // to both of them.
                           ServiceMng.ChangeSeviceStartMode(serviceInfo.ServiceName, ServiceMng.SERVICE_DISABLED);
                           ServiceMng.StartStopService(controller, false);
                           count++;
                           continue;
                        }
                        catch (Exception ex)
                        {
                           try
                           {
                              Reconfigurator.AddToLog(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                           }
                           catch
                           {
                           }
                           this.parent.AddMessage(SystemChecks.MessageType.Exclamation, ex.Message);
                        }
                     }
                     // pathCorrect stays false if reading the registered image path or testing it
                     // throws, so such failures are handled like a missing executable.
                     bool pathCorrect = false;
                     try
                     {
                        if (SystemChecks.Win32ImageExists(ServiceMng.SeviceImagePath(serviceInfo.ServiceName)))
                        {
                           pathCorrect = true;
                        }
                     }
                     catch
                     {
                     }
                     // если путь неверный, то в зависимости от имени сервиса
                     // выдаем правильный путь, если путь неверный и мы не знаем правильного пути.
                     // выдаем ощибку
                     try
                     {
                        // A bad registered path is replaced only when the expected path is known
                        // and its executable exists; otherwise the thrown message names the
                        // service's public name. count rises both when the path was already
                        // correct and when it was repaired.
                        if (false == pathCorrect)
                        {
                           if (null != serviceInfo.Path  && 0 < serviceInfo.Path.Length && SystemChecks.Win32ImageExists(serviceInfo.Path))
                           {
                              ServiceMng.ChangeSeviceImagePath(serviceInfo.ServiceName, serviceInfo.ImagePath);
                           }
                           else
                           {
                              throw new Exception(String.Format("Unable to determinate service \"{0}\"image path", serviceInfo.PublicName));
                           }
                        }
                        count++;
                     }
                     catch (Exception ex)
                     {
                        try
                        {
                           Reconfigurator.AddToLog(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                        }
                        catch
                        {
                        }
                        this.parent.AddMessage(SystemChecks.MessageType.Exclamation, ex.Message);
                     }
                  }
                  else
                  {
                     try
                     {
                        // An unregistered service is created only if its expected executable
                        // exists; for "named" with disableBind set creation is skipped but the
                        // step still counts.
                        if (null != serviceInfo.Path && 0 < serviceInfo.Path.Length && SystemChecks.Win32ImageExists(serviceInfo.Path))
                        {
                           if (0 != String.Compare("named", serviceInfo.ServiceName, true) || false == disableBind)
                           {
                              ServiceConfigurator.CreateSystemService(serviceInfo.ServiceName, serviceInfo.PublicName, serviceInfo.ImagePath);
                           }
                        }
                        else
                        {
                           throw new Exception(String.Format("Unable to determinate service \"{0}\"image path", serviceInfo.PublicName));
                        }
                        // The controller is fetched again so that a newly created service can be
                        // started below.
                        controller = ServiceMng.Controller(serviceInfo.ServiceName);
                        count++;
                     }
                     catch (Exception ex)
                     {
                        try
                        {
                           Reconfigurator.AddToLog(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                        }
                        catch
                        {
                        }
                        // Registration failures are shown as Error, while the other per-service
                        // failures are shown as Exclamation.
                        this.parent.AddMessage(SystemChecks.MessageType.Error, ex.Message);
                     }
                  }
                  // Whether starting succeeds or throws, the loop continues to the next service.
                  if (null != controller)
                  {
                     try
                     {
                        // пробуем запустить сервис
                        ServiceMng.StartStopService(controller, true);
                        count++;
                        continue;
                     }
                     catch (Exception ex)
                     {
                        try
                        {
                           Reconfigurator.AddToLog(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                        }
                        catch
                        {
                        }
                        this.parent.AddMessage(SystemChecks.MessageType.Exclamation, ex.Message);
                        continue;
                     }
                  }
               }
               finally
               {
                  // This finally also runs on continue and break, disposing whichever controller
                  // was last fetched for this service.
                  if (null != controller)
                  {
                     controller.Dispose();
                  }
               }
            }
            if (false == this.parent.Canceled)
            {
               this.parent.Progress(++task_number);
               try
               {
                  Utility.execUtil("websrvmng.exe", "--configure-zalnotor-website", true);
                  count++;
               }
               catch (Exception ex)
               {
                  try
                  {
                     Reconfigurator.AddToLog(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                  }
                  catch
                  {
                  }
                  this.parent.AddMessage(SystemChecks.MessageType.Exclamation, ex.Message);
               }
            }
         }
         finally
         {
            // Progress is ended even if an exception escapes the loop.
            this.parent.EndProgress();
         }
	 
         // Any single successful sub-step makes Run report true, so partial failures still count
         // as success.
         return 0 < count;
      }
   }
}
