/*
 * Checks the product, data and virtual-hosts directories named in the configuration key, and
 * replaces their security unless ReadOnly is set; afterwards it runs ApplySecurity.exe for the
 * registry. A DiskSecurity instance walks each directory and calls back here for every item, error
 * and wrong-security finding. The item callback drives the progress bar and widens its range when
 * more directories turn up than expected. The two phases are counted separately, so Run succeeds
 * if either completes.
 */
namespace reconfigurator
{
    using System;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using System.IO;
    using System.Drawing.Design;
    using psacommon;
    using psaobsolete;
    using IoPath = System.IO.Path;

    [ZalnotorCheck("Zalnotor File Security", "Sets the correct security settings for Zalnotor folders.")]
    class CheckZalnotorFileSecurity: IZalnotorCheck
    {
      #region Fields
      private SystemChecks parent;
      private bool readOnly;
      int processed;
      private const int defaultStartCost = 100;
      private int costValue = defaultStartCost;
      #endregion

      public CheckZalnotorFileSecurity(SystemChecks form)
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
         // Resetting both counters lets the same instance run again with a fresh 100-step range.
         costValue = defaultStartCost;
         processed = 0;

         this.parent.StartProgress(costValue);

         try
         {
            int success = 0;
            try
            {
               using (DiskSecurity sec = new DiskSecurity())
               {
                  sec.Error += new DiskSecurityErrorDelegate(onDiskSecurityError);
                  sec.Item += new DiskSecurityItemDelegate(onDiskSecurityItem);
                  sec.WrongSecurity += new DiskSecurityWrongDelegate(onDiskSecurityWrongSecurity);

                  // Missing folders are always created; ReplaceSecurity is added only when
                  // ReadOnly is not set.
                  CheckFlags flag = CheckFlags.CreateMissedFolders;
                  if (!ReadOnly)
                  {
                     flag |= CheckFlags.ReplaceSecurity;
                  }
                  
                  string pdir = (string)Reconfigurator.zalnotorConfigKey.GetValue("PRODUCT_ROOT_D");
                  string ddir = (string)Reconfigurator.zalnotorConfigKey.GetValue("PRODUCT_DATA_D");
                  string vdir = (string)Reconfigurator.zalnotorConfigKey.GetValue("HTTPD_VHOSTS_D");
                  sec.CheckDirectorySecurity(pdir, flag);
                  // The data directory is skipped when it equals the product directory after
                  // lower-casing and unifying slashes, so a shared folder is not walked twice;
                  // "C:/Prod" and "c:\prod" both become "c:\prod".
                  if (pdir.ToLower().Replace(IoPath.AltDirectorySeparatorChar, IoPath.DirectorySeparatorChar) !=
                     ddir.ToLower().Replace(IoPath.AltDirectorySeparatorChar, IoPath.DirectorySeparatorChar))
                  {
                     sec.CheckDirectorySecurity(ddir, flag);
                  }
                  sec.CheckDirectorySecurity(vdir, flag);
               }
               ++success;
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

            // The registry step runs even when the directory phase threw.
            try
            {
               Utility.execUtil("ApplySecurity.exe", "--apply-to-zalnotor-registry", true);
               ++success;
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
            return 0 < success;
         }
         finally
         {
            // The cursor is reset here because the item walk can leave it in any state.
            this.parent.EndProgress();
            this.parent.Cursor = Cursors.Default;
         }
      }

      private bool ProgressEvent_Name(string name, long val, int completeCount, long itemSize)
      {
         parent.SubProgress(val, name);
         Application.DoEvents();
         return parent.Canceled;
      }

      private bool ProgressEvent_Cost(long cost)
      {
         parent.Cursor = Cursors.Default;
         parent.StartSubProgress(cost);
         Application.DoEvents();
         return parent.Canceled;
      }

      /// <summary>
      /// Only the form's Canceled flag is consulted; returning Ok lets the walk continue past the
      /// failing item.
      /// </summary>
      private CallbackResult onDiskSecurityError(ErrorType type, string path, string errorDetails, bool logOnly)
      {
         if (parent.Canceled)
         {
            return CallbackResult.Canceled;
         }
         return CallbackResult.Ok;
      }

      /// <summary>
      /// Only directories advance progress. Once processed exceeds costValue + 100, the range is
      /// extended to processed + 200: starting from 100, the 201st directory makes processed 201,
      /// clock 401, AddCost(301), and the next extension comes after processed passes 501.
      /// </summary>
      private CallbackResult onDiskSecurityItem(string path, bool isDir)
      {
         if (isDir)
         {
            parent.Progress(processed, path);
            if ((++processed) > costValue + defaultStartCost)
            {
               int clock = processed + 2 * defaultStartCost;
               int value = clock - costValue;
               parent.AddCost(value);
               costValue = clock;
            }
         }
         // Returning Canceled on every item lets the walk stop promptly when the user cancels.
         if (parent.Canceled)
         {
            return CallbackResult.Canceled;
         }
         return CallbackResult.Ok;
      }

      /// <summary>
      /// Wrong-security findings are not counted here; the callback only passes cancellation back
      /// to the walk.
      /// </summary>
      private CallbackResult onDiskSecurityWrongSecurity(string path, bool isDir)
      {
         if (parent.Canceled)
         {
            return CallbackResult.Canceled;
         }
         return CallbackResult.Ok;
      }
    }
}
