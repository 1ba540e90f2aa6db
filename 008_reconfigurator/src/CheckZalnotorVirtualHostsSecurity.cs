/*
 * Checks, and unless ReadOnly is set repairs, permissions of each hosting entry built from
 * DomainList by SystemChecks.HostInfoList. Each entry gets a VHostsSecurity object over its path
 * with four callbacks attached. The security-exception callback sets hasAnySecurityProblems, which
 * Run reads afterwards to count the entry as good or bad. The current entry sits in hostInfo,
 * exposed through HostingInfo, only while it is processed. Totals are posted as messages at the
 * end, and cancellation is checked before each entry.
 */
namespace reconfigurator
{
   using System;
   using System.Collections;
   using psaobsolete;
   using psacommon;
   using System.Windows.Forms;

   [ZalnotorCheck("Zalnotor Virtual Hosts Security", "Sets the correct security settings for Zalnotor Virtual Hosts folders.")]
   class CheckZalnotorVirtualHostsSecurity: IZalnotorCheck
   {
      private SystemChecks parent;
      private ArrayList domainList;
      private PSAMySQLDatabase db;
      /// <summary>
      /// Shared between Run and hostsSecurity_SecurityException; it is reset before each entry so a
      /// problem on one host does not mark the next.
      /// </summary>
      private bool hasAnySecurityProblems;
      private bool readOnly;
      #region Properties
      public ArrayList DomainList
      {
         get
         {
            return domainList;
         }
         set
         {
            domainList = value;
         }
      }
      #endregion

      public CheckZalnotorVirtualHostsSecurity(SystemChecks form)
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

      /// <summary>
      /// The entry currently being checked; null outside Run's per-entry processing because the
      /// loop clears it in a finally.
      /// </summary>
      protected HostingInformation HostingInfo
      {
         get
         {
            return hostInfo;
         }
      }
      HostingInformation hostInfo;
      public bool Run()
      {
         this.parent.Cursor = Cursors.WaitCursor;
         ArrayList hostInfoList = SystemChecks.HostInfoList(DomainList);
         int success = 0;
         int all = hostInfoList.Count;
         int bad = 0;
         int good = 0;
         try
         {
            using (db = new PSAMySQLDatabase())
            {
               foreach (HostingInformation info in hostInfoList)
               {
                  hostInfo = info;
                  try
                  {
                     // The cancellation check sits inside the try, so the finally still clears
                     // hostInfo when the loop breaks.
                     if (this.parent.Canceled)
                     {
                        break;
                     }
                     // Пишет в файл результат проверки домена
                     try
                     {
                        // A Win32Exception from writing the result log is swallowed so a logging
                        // problem does not skip the domain.
                        Log.Result("Check domain permissions: " + hostInfo.Name);
                     }
                     catch (System.ComponentModel.Win32Exception)
                     {
                     }
                     try
                     {
                        string path = hostInfo.Path;
                        Log.Write(LogType.Info, String.Format("Checking {0}", path));
                        using (VHostsSecurity hosts = new VHostsSecurity(path))
                        {
                           hasAnySecurityProblems = false;
                           this.parent.Cursor = Cursors.WaitCursor;
                           hosts.Progress += new ProcessNameDelegate(hostsSecurity_Progress);
                           hosts.SecurityException += new ProcessNameDelegate(hostsSecurity_SecurityException);
                           hosts.Warning += new ExceptionDelegate(hostsSecurity_Warning);
                           hosts.Error += new ExceptionDelegate(hostsSecurity_Error);
                           this.parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Checking {0}...", hostInfo.Name));
                           // Domains with VrtHst get a full check for their user, other domains
                           // get the frame-forwarding check, and webusers are checked together
                           // with their parent user. Any other type skips the switch and, with no
                           // callback fired, counts as good.
                           switch (hostInfo.Type)
                           {
                              case VHostsSecurity.HostingType.Domain:
                                 if (((DomainInformation)hostInfo).VrtHst)
                                 {
                                    // readOnly picks the Test flag instead of None; the same flag
                                    // decides whether messages say problems were fixed or only
                                    // found.
                                    hosts.CheckPermissions(hostInfo.Type, hostInfo.UserName, null, readOnly ? VHostsSecurity.CheckPermissionsFlags.Test : VHostsSecurity.CheckPermissionsFlags.None);
                                 }
                                 else
                                 {
                                    // frm_fwd
                                    hosts.CheckFrameForwardingPermissions(readOnly ? VHostsSecurity.CheckPermissionsFlags.Test : VHostsSecurity.CheckPermissionsFlags.None);
                                 }
                                 break;
                              case VHostsSecurity.HostingType.Webuser:
                                 hosts.CheckPermissions(hostInfo.Type, hostInfo.UserName, ((WebuserInformation)hostInfo).ParentUser, readOnly ? VHostsSecurity.CheckPermissionsFlags.Test : VHostsSecurity.CheckPermissionsFlags.None);
                                 break;
                           }
                           if (false == hasAnySecurityProblems)
                           {
                              parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Checking the {0} permissions passed successfully.", hostInfo.Name));
                              good++;
                           }
                           else
                           {
                              if (false == readOnly)
                              {
                                 parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Zalnotor Reconfigurator has found and fixed permissions problems on {0}.", hostInfo.Name));
                              }
                              else
                              {
                                 parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Zalnotor Reconfigurator has found permissions problems on {0}.", hostInfo.Name));
                              }
                              bad++;
                           }
                        }
                        // success counts entries whose check finished without an exception,
                        // whether they turned out good or bad.
                        success++;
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
                        // An exception counts the entry as bad but not as a success, and it is
                        // reported both as the raw message and as a summary line.
                        parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Zalnotor Reconfigurator has found permissions problems on {0}, but was unable to fix the permissions due to the errors shown above.", hostInfo.Name));
                        bad++;
                     }
                  }
                  finally
                  {
                     hostInfo = null; 
                  }
               }
            }
            parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Total checked: {0}.", all));
            parent.AddMessage(SystemChecks.MessageType.Information, String.Format("Without security problems: {0}.", good));
            parent.AddMessage(SystemChecks.MessageType.Information, String.Format("With security problems: {0}.", bad));
            // An empty list counts as success; otherwise one entry must finish. With three entries
            // where two throw and one finishes with problems, good is 0, bad is 3, success is 1,
            // and Run returns true.
            return 0 < success || 0 == hostInfoList.Count;
         }
         finally
         {
            this.parent.Cursor = Cursors.Default;
         }
      }

      /// <summary>
      /// Directories update the caption with a fixed position of 0 and reset the cursor, and
      /// DoEvents keeps the form responsive during a long walk. Ok is returned regardless of
      /// Canceled, so cancellation only takes effect between entries.
      /// </summary>
      private CallbackResult hostsSecurity_Progress(string path, bool directory)
      {
         if (directory)
         {
            parent.Progress(0, path);
            parent.Cursor = Cursors.Default;
         }
         Application.DoEvents();
         return CallbackResult.Ok;
      }

      /// <summary>
      /// Marks the current entry as having problems; the wording follows readOnly, like the
      /// per-entry summary in Run.
      /// </summary>
      private CallbackResult hostsSecurity_SecurityException(string path, bool directory)
      {
         hasAnySecurityProblems = true;
         if (false == readOnly)
         {
            parent.AddMessage(SystemChecks.MessageType.Exclamation, String.Format("Zalnotor Reconfigurator has found and fixed permissions problems on {0}.", path));
         }
         else
         {
            parent.AddMessage(SystemChecks.MessageType.Exclamation, String.Format("Zalnotor Reconfigurator has found permissions problems on {0}.", path));
         }
         return CallbackResult.Ok;
      }

      /// <summary>
      /// Warnings become Exclamation messages and errors become Error messages; both return Ok so
      /// the walk continues.
      /// </summary>
      private CallbackResult hostsSecurity_Warning(string details, bool logOnly)
      {
         parent.AddMessage(SystemChecks.MessageType.Exclamation, details);
         return CallbackResult.Ok;
      }

      private CallbackResult hostsSecurity_Error(string details, bool logOnly)
      {
         parent.AddMessage(SystemChecks.MessageType.Error, details);
         return CallbackResult.Ok;
      }
   }
}
