/*
 * Declares private delegate shapes for handling a dynamically typed message or mailbox under a
 * folder name.
 */
using System.Security.Principal;
using System.Runtime;
using System.Runtime.CompilerServices;

using MailMsgMigrMng;

namespace SmarterMailmailsrvprovider
{
    public sealed partial class SmarterMailSrvProvider : MailSrvProvider
    {
        private delegate void ProcessMailMessage(dynamic message, string folderName);

        /// <summary>
        /// Returns an int, unlike the message delegate.
        /// </summary>
        private delegate int ProcessMailbox(dynamic mailbox, string folderName);
    }
}
