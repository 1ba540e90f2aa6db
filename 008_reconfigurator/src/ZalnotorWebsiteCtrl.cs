/*
 * Raises ChangedState with a status message and the target direction, then runs websrvmng.exe with
 * a stop or start switch for the website.
 */
using System.Runtime.Remoting;

namespace reconfigurator
{
    /// <summary>
    /// Control the state of Zalnotor website
    /// </summary>
    public class ZalnotorWebsiteCtrl
    {
        /// <summary>
        /// Raised without a null check, so a handler must be attached before either method is
        /// called.
        /// </summary>
        public event ZalnotorWebsiteStateChangedDelegate ChangedState;

        public void StopZalnotorWebsite()
        {
            ChangedState("Stopping Zalnotor website", false);
            Utility.execUtil("websrvmng.exe", "--stop-zalnotor-website", true);
        }

        public void StartZalnotorWebsite()
        {
            ChangedState("Starting Zalnotor website", true);
            Utility.execUtil("websrvmng.exe", "--start-zalnotor-website", true);
        }
    }
}
