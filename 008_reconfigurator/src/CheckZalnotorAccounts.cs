/*
 * Runs usermng.exe five times in a fixed order to ensure service accounts, the psaadm_users group,
 * the psaadm user, the administrator and the panel users group exist, showing a caption and
 * advancing a five-step bar before each call.
 */
namespace reconfigurator
{
    using System;
    using System.Windows.Forms;

    [ZalnotorCheck("Zalnotor Server Accounts", "Checks and corrects accounts existence.")]
    class CheckZalnotorAccounts: IZalnotorCheck
    {
        SystemChecks parent;
        
        public CheckZalnotorAccounts(SystemChecks form)
        {
            this.parent = form;
        }

        public bool ReadOnly
        {
            get;
            set;
        }

        public bool Run()
        {
            // Exceptions from execUtil are not caught here: the finally ends progress and the
            // exception reaches the caller, skipping the later steps, so true is returned only
            // when all five calls finish.
            this.parent.StartProgress(5);
            int res_instances = 0;
            try
            {
                this.parent.Progress(++res_instances, "Check existence of service accounts");
                Utility.execUtil("usermng.exe", "--install-service-accounts", false);
                this.parent.Progress(++res_instances, "Check existence of psaadm_users group");
                Utility.execUtil("usermng.exe", "--install-psaadm-group", false);
                this.parent.Progress(++res_instances, "Check existence of psaadm user");
                Utility.execUtil("usermng.exe", "--install-psaadm", false);
                this.parent.Progress(++res_instances, "Check existence of Zalnotor Administrator");
                Utility.execUtil("usermng.exe", "--install-zalnotor-admin", false);
                this.parent.Progress(++res_instances, "Check existence of Panel Users group");
                Utility.execUtil("usermng.exe", "--install-panel-users-group", false);
            }
            finally
            {
                this.parent.EndProgress();
            }
            return true;
        }
	}

}
