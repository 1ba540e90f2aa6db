/*
 * Deletes Repository rows that nothing references, inside one database transaction. Run opens the
 * connection, begins the transaction and calls RemoveUnusedRepositoryEntries. That method reads
 * candidate rows from the repositoryEntries query, which excludes rows joined to certificates,
 * templates, IP addresses, clients or domains. For each candidate it counts misc settings naming
 * its rep_id, and deletes the row only when that count is zero. The three string helpers build the
 * SQL, passing row values through db.escape.
 */
namespace reconfigurator
{
   using System;
   using System.Windows.Forms;
   using psaobsolete;
   using System.Security.Cryptography;

   [ZalnotorCheck("Zalnotor Database", "Validates Zalnotor Database.")]
   class ZalnotorDatabase: IZalnotorCheck
   {
      private SystemChecks parent;
      private PSAMySQLDatabase db;
      private bool readOnly;

      public ZalnotorDatabase(SystemChecks form)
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
         this.parent.StartProgress(2);

         int success = 0;
         int progressCount = 0;
         using (db = new PSAMySQLDatabase())
         {
            try
            {
               db.beginTrans();
               try
               {
                  parent.Progress(++progressCount, "Checks repository in Zalnotor Database.");
                  // The cleanup is skipped when the form is already canceled, but the transaction
                  // is still committed.
                  if(false == parent.Canceled && RemoveUnusedRepositoryEntries())
                  {
                     success++;
                  }
                  // RemoveUnusedRepositoryEntries catches its own exceptions and returns false, so
                  // a failure partway through still reaches commitTrans, and deletions already
                  // made are kept.
                  db.commitTrans();
               }
               catch
               {
                  db.rollbackTrans();
                  // Rollback happens only when something here throws, such as commitTrans; the
                  // exception is rethrown after the finally ends progress.
                  throw;
               }
            }
            finally
            {
               this.parent.Progress(1);
               this.parent.EndProgress();
            }
         }
			return 0 < success;
		}

      private bool RemoveUnusedRepositoryEntries()
      {
         try
         {
            using(PSAMySQLRecordSet rs = db.query(repositoryEntries()))
            {
               while(rs.next())
               {
                  using (PSAMySQLRecordSet rs2 = db.query(miscRepositoryEntries(rs)))
                  {
                     // Int32.Parse throws on a non-numeric count, and the catch below turns that
                     // into a false return.
                     if (rs2.next())
                     {
                        int count = Int32.Parse(rs2[0]);
                        if (0 >= count)
                        {
                           db.execute(getExecuteRemoveRepositoryEntryString(rs));
                        }
                     }
                  }
               }
            }
            return true;
         }
         catch (Exception ex)
         {
            addErrorToLog(ex);
         }
         return false;
      }

      /// <summary>
      /// Only a Win32Exception from the event log is swallowed here; other logging failures
      /// propagate to the caller.
      /// </summary>
      private void addErrorToLog(Exception e)
      {
         try
         {
            Reconfigurator.AddToLog(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
         }
         catch (System.ComponentModel.Win32Exception)
         {
         }
         this.parent.AddMessage(SystemChecks.MessageType.Exclamation, e.Message);
      }

      private string getExecuteRemoveRepositoryEntryString(PSAMySQLRecordSet rs)
      {
         // Columns 0 and 1 of the candidate row are rep_id and component_id, so the delete matches
         // on both.
         return String.Format("DELETE FROM `Repository` WHERE rep_id={0} AND component_id={1}", db.escape(rs[0]), db.escape(rs[1]));    
      }

      private string miscRepositoryEntries(PSAMySQLRecordSet rs)
      {
         // The misc value is compared as a quoted string against the candidate's rep_id for the
         // three repository-id parameters.
         string query = String.Format("SELECT COUNT(*) FROM misc m WHERE (m.param='cert_rep_id' OR m.param='cl_tmpl_list_id' OR m.param='dom_tmpl_list_id') AND m.val='{0}'", db.escape(rs[0]));
			return query;
      }

      private string repositoryEntries()
      {
         // Left joins keep every Repository row, and the IS NULL tests keep only rows with no
         // match on any join: component_id against certificates, templates and IP addresses, and
         // rep_id against client tmpl_id, client pool_id and domain cert_rep_id.
         string query = "SELECT r.rep_id, r.component_id FROM (((((`Repository` r LEFT JOIN `certificates` cr ON r.component_id=cr.id ) LEFT JOIN `Templates` t ON r.component_id=t.id ) LEFT JOIN `IP_Addresses` i ON r.component_id=i.id ) LEFT JOIN `clients` c ON r.rep_id=c.tmpl_id ) LEFT JOIN `clients` c1 ON r.rep_id=c1.pool_id ) LEFT JOIN `domains` d ON r.rep_id=d.cert_rep_id WHERE cr.id is null AND t.id is null AND i.id is null AND c.tmpl_id is null AND c1.pool_id is null AND d.cert_rep_id is null";
			return query;
      }
	}
}
