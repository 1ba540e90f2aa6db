using System;
using System.IO;
using System.Text;
using System.Xml;

namespace MailMsgMigrMng
{
    /// <summary>
    /// One message of a dump: its UID, the path of its body in the dump (or the body itself), its
    /// folder and its IMAP flags.
    /// </summary>
    public class MailMessage
    {
        /// <summary>
        /// Stands for the folder delimiter in FolderName, whatever the server's delimiter is.
        /// </summary>
        public const string FolderDelimiter = "<?FolderDelimiter?>";

        /// <summary>
        /// The flags in the order MailMessageFlagsToString writes them, with their IMAP words.
        /// </summary>
        private static readonly CIMAP4MailMessageFlags[] s_flags = {
            CIMAP4MailMessageFlags.Seen, CIMAP4MailMessageFlags.Answered, CIMAP4MailMessageFlags.Flagged,
            CIMAP4MailMessageFlags.Draft, CIMAP4MailMessageFlags.Deleted, CIMAP4MailMessageFlags.Recent,
            CIMAP4MailMessageFlags.Forwarded, CIMAP4MailMessageFlags.MDNSent, CIMAP4MailMessageFlags.ToDo,
            CIMAP4MailMessageFlags.Sent };
        private static readonly string[] s_flagWords = {
            @"\Seen", @"\Answered", @"\Flagged", @"\Draft", @"\Deleted", @"\Recent",
            "$Forwarded", "$MDNSent", "$ToDo", "$Sent" };

        private string m_folderName = string.Empty;

        public MailMessage(string uid)
        {
            UID = uid;
        }

        public string UID { get; set; }
        public bool HasUID { get { return !string.IsNullOrEmpty(UID); } }
        public string BodyPath { get; set; }
        public byte[] BodyContent { get; set; }
        public string MessageId { get; set; }
        public DateTimeOffset? InternalDate { get; set; }
        public CIMAP4MailMessageFlags MailMessageFlags { get; set; }

        /// <summary>
        /// The folder with '/' between its levels, as the dump description keeps it.
        /// </summary>
        public string FolderName { get { return GetFolderName("/"); } }

        /// <summary>
        /// A folder given as a path, its levels divided by '\' or '/'.
        /// </summary>
        public void SetFolderName(string name)
        {
            m_folderName = (name ?? string.Empty).Replace("\\", FolderDelimiter).Replace("/", FolderDelimiter);
        }

        public void SetFolderName(string name, string delimiter)
        {
            m_folderName = string.IsNullOrEmpty(delimiter) ? (name ?? string.Empty) : (name ?? string.Empty).Replace(delimiter, FolderDelimiter);
        }

        public string GetFolderName(string delimiter)
        {
            return m_folderName.Replace(FolderDelimiter, delimiter);
        }

        public string MailMessageFlagsToString()
        {
            var words = new StringBuilder();
            for (int i = 0; i < s_flags.Length; i++)
                if ((MailMessageFlags & s_flags[i]) != 0)
                    words.Append(words.Length > 0 ? " " : "").Append(s_flagWords[i]);
            return words.ToString();
        }

        public void MailMessageFlagsFromString(string flags)
        {
            MailMessageFlags = GetMailMessageFlagsFromString(flags);
        }

        /// <summary>
        /// Reads IMAP flag words, e.g. "(\Seen \Flagged)", in any case; unknown words are skipped.
        /// </summary>
        public static CIMAP4MailMessageFlags GetMailMessageFlagsFromString(string flags)
        {
            CIMAP4MailMessageFlags result = CIMAP4MailMessageFlags.None;
            foreach (string word in (flags ?? string.Empty).Split(new[] { ' ', '(', ')', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = Array.FindIndex(s_flagWords, w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                    result |= s_flags[i];
            }
            return result;
        }

        /// <summary>
        /// The UID with the characters a file name cannot hold replaced by '_'.
        /// </summary>
        public string GetValidFileNameUID()
        {
            var name = new StringBuilder(UID);
            foreach (char c in Path.GetInvalidFileNameChars())
                name.Replace(c, '_');
            return name.ToString();
        }

        public uint GetUIntFromUID()
        {
            return uint.Parse(UID);
        }

        public void LogDuplicateMessage(CMailAccount account)
        {
            MailLogger.Debug(string.Format("Message {0} (Message-ID {1}) is already in folder '{2}' of mail account {3}, skipped.",
                UID, MessageId, FolderName, account.DisplayName));
        }

        public static bool IsMailMessageNode(XmlReader reader)
        {
            return reader.NodeType == XmlNodeType.Element && reader.Name == "MessageFile";
        }
    }
}
