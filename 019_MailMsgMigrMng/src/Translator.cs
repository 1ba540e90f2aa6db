/*
 * Turns message keys into localized text through one shared ForeignMigratorCore.NewTranslator
 * built from MailMigratorConfig.MailMigratorLocaleDirectory for the MailMigrator module. Each key
 * constant's value equals its own name, so callers may pass either the constant or the literal
 * string, as MailSrvProvider does. GetString falls back to the key itself when the lookup throws,
 * while Format lets any error reach the caller. The file also defines the IMAP message flag set,
 * whose power-of-two members combine with bitwise OR.
 */
using System;

namespace MailMsgMigrMng
{
    public class Translator
    {
		// ERROR MESSAGES
		public const string ERR_MAIL_MIGRATION_HAS_ERRORS = "ERR_MAIL_MIGRATION_HAS_ERRORS";
		public const string ERR_PENDING_OPERATION         = "ERR_PENDING_OPERATION";

		// MAIL DUMP PROCESS MESSAGES
		public const string MAIL_ACCOUNT_BACKUP_STARTED   = "MAIL_ACCOUNT_BACKUP_STARTED";
		public const string MAIL_ACCOUNT_BACKUP_FINISHED  = "MAIL_ACCOUNT_BACKUP_FINISHED";
		public const string MAIL_ACCOUNTS_DUMP_STARTED    = "MAIL_ACCOUNTS_DUMP_STARTED";
		public const string MAIL_ACCOUNTS_DUMP_FINISHED   = "MAIL_ACCOUNTS_DUMP_FINISHED";

		public const string ERR_MAIL_SERVER_CONNECTION_FAILED = "ERR_MAIL_SERVER_CONNECTION_FAILED";
		public const string CONNECT_TO_SERVER_STARTED         = "CONNECT_TO_SERVER_STARTED";
		public const string CONNECT_TO_SERVER_FINISHED        = "CONNECT_TO_SERVER_FINISHED";
		public const string DISCONNECT_FROM_SERVER            = "DISCONNECT_FROM_SERVER";

		public const string ERR_AUTHENTICATION_FAILED         = "ERR_AUTHENTICATION_FAILED";	// LOGIN
        // POP3
        public const string ERR_READ_MESSAGE_FAILED           = "ERR_READ_MESSAGE_FAILED";    // POP3
        // IMAP4
        public const string ERR_READ_ATTACHMENT_FAILED        = "ERR_READ_ATTACHMENT_FAILED"; // IMAP4
		public const string ERR_READ_TIMEOUT                  = "ERR_READ_TIMEOUT";// TCP data
		public const string MESSAGES_COUNT                    = "MESSAGES_COUNT";  // IMAP4
		public const string ERR_GET_MESSAGE_COUNT             = "ERR_GET_MESSAGE_COUNT";
		public const string ERR_LOADING_MESSAGES              = "ERR_LOADING_MESSAGES";
		public const string SELECT_IMAP_FOLDER                = "SELECT_IMAP_FOLDER";
		public const string ERR_BACKUP_HAS_ERRORS             = "ERR_BACKUP_HAS_ERRORS";
		public const string ERR_TCP_READ_DATA                 = "ERR_TCP_READ_DATA";	// IMAP4
		public const string ERR_TCP_WRITE_DATA                = "ERR_TCP_WRITE_DATA";	// TCP data

		public const string RESTORE_FOR_ACCOUNTS_STARTED         = "RESTORE_FOR_ACCOUNTS_STARTED";
		public const string RESTORE_ACCOUNT_FROM_RESTORE_STARTED = "RESTORE_ACCOUNT_FROM_RESTORE_STARTED";
		public const string RESTORE_ACCOUNT_STARTED              = "RESTORE_ACCOUNT_STARTED";
		public const string RESTORE_ACCOUNT_NOT_FOUND            = "RESTORE_ACCOUNT_NOT_FOUND";
		public const string RESTORE_ACCOUNT_FINISHED             = "RESTORE_ACCOUNT_FINISHED";
		public const string RESTORE_FINISHED                     = "RESTORE_FINISHED";

		public const string ERR_RESTORE_ACCOUNTS_HAS_ERRORS      = "ERR_RESTORE_ACCOUNTS_HAS_ERRORS";
		public const string ERR_RESTORE_HAS_ERRORS               = "ERR_RESTORE_HAS_ERRORS";
		public const string ERR_RESTORE_ACCOUNT_HAS_ERRORS       = "ERR_RESTORE_ACCOUNT_HAS_ERRORS";
		
		public const string ERR_NO_PROVIDERS_FOR_BACKUP          = "ERR_NO_PROVIDERS_FOR_BACKUP";
		public const string ERR_NO_PROVIDERS_FOR_RESTORE         = "ERR_NO_PROVIDERS_FOR_RESTORE";
		public const string WRN_BACKUP_FILE_DOES_NOT_EXIST       = "WRN_BACKUP_FILE_DOES_NOT_EXIST";

		public const string ERR_CANNOT_CONTINUE_RESTORE          = "ERR_CANNOT_CONTINUE_RESTORE";
		public const string ERR_CANNOT_CONTINUE_RESTORE_ACCOUNT  = "ERR_CANNOT_CONTINUE_RESTORE_ACCOUNT";
		public const string ERR_CANNOT_CONTINUE_BACKUP           = "ERR_CANNOT_CONTINUE_BACKUP";

		public const string ERR_USER_BREAK                       = "ERR_USER_BREAK";
        public const string ERR_NO_ACCOUNTS_INFO                 = "ERR_NO_ACCOUNTS_INFO";
        public const string ERR_NO_RESTORE_ENGINE = "ERR_NO_RESTORE_ENGINE";

        public const string PROCESS_MAILACCOUNT_IN_ZALNOTOR = "PROCESS_MAILACCOUNT_IN_ZALNOTOR";
        public const string PROCESS_MAILDOMAIN_IN_ZALNOTOR = "PROCESS_MAILDOMAIN_IN_ZALNOTOR";
        public const string MAIL_ALIAS_RENAMED = "MAIL_ALIAS_RENAMED";
        public const string MAIL_REDIRECT_RENAMED = "MAIL_REDIRECT_RENAMED";
        public const string UNKNOWN_PASSWORD_ACCOUNT = "UNKNOWN_PASSWORD_ACCOUNT";
        public const string CREATE_NEW_DOMAIN = "CREATE_NEW_DOMAIN";
        public const string CREATE_NEW_ACCOUNT = "CREATE_NEW_ACCOUNT";
        public const string PROCESS_MAILACCOUNT_CONTENT = "PROCESS_MAILACCOUNT_CONTENT";
        public const string CREATE_NEW_CLIENT = "CREATE_NEW_CLIENT";
        public const string ROLLBACK_DOMAIN = "ROLLBACK_DOMAIN";
        public const string CREATE_NEW_MAILLIST = "CREATE_NEW_MAILLIST";
        public const string CHANGE_PASSWORD_ACCOUNT = "CHANGE_PASSWORD_ACCOUNT";

        public const string ERR_PASSWORD_UNAVAILABLE = "ERR_PASSWORD_UNAVAILABLE";

        public const string SERVICE_STOPPED = "SERVICE_STOPPED";
        public const string SERVICE_CHANGED = "SERVICE_CHANGED";

        public const string NO_DEFAULT_MAILSERVER_IN_ZALNOTOR = "NO_DEFAULT_MAILSERVER_IN_ZALNOTOR";

        /// <summary>
        /// Module name handed to NewTranslator together with the locale directory.
        /// </summary>
        private const string _moduleName = "MailMigrator";

        /// <summary>
        /// Starts from the key so that a lookup which throws still yields readable text, e.g.
        /// "ERR_USER_BREAK" itself.
        /// </summary>
        static public string GetString(string key)
        {
            string str = key;
            try
            {
                str = NewTranslator.GetString(key);
            }
            catch
            {
            }
            return str;
        }

        /// <summary>
        /// Unlike GetString this does not catch, so any exception from NewTranslator.Format reaches
        /// the caller; objects are passed on as the format arguments.
        /// </summary>
        static public string Format(string key, params object[] objects)
        {
            return NewTranslator.Format(key, objects);
        }

		/// <summary>
		/// Shared by every call and created once during type initialization, before this field is
		/// first read.
		/// </summary>
		static ForeignMigratorCore.NewTranslator NewTranslator = new ForeignMigratorCore.NewTranslator(MailMigratorConfig.MailMigratorLocaleDirectory, _moduleName);
	}

    /// <summary>
    /// Bits combine with OR: Seen | Flagged is 1 + 4 = 5, and (flags &amp; Seen) != 0 tests one
    /// flag; None is 0, no flags set.
    /// </summary>
    [Flags]
    public enum CIMAP4MailMessageFlags 
    {
        None = 0,
        Seen = 1,
        Answered = 2,
        Flagged =  4,
        Draft =  8,
        Deleted =  16,
        Forwarded =  32,
        MDNSent = 64,
        Recent = 128,
        ToDo = 256,
        Sent = 512,

        // The names that the providers give the flags.
        SEEN = Seen, IMAP4MsgFlagRead = Seen, FlaggedSeen = Seen,
        ANSWERED = Answered, IMAP4MsgFlagReplied = Answered, FlaggedReplied = Answered,
        FLAGGED = Flagged, IMAP4MsgFlagImportant = Flagged, FlaggedImportant = Flagged,
        DRAFT = Draft, IMAP4MsgFlagDraft = Draft,
        DELETED = Deleted, IMAP4MsgFlagDeleted = Deleted, FlaggedDeleted = Deleted,
        FORWARDED = Forwarded, FlaggedForwarded = Forwarded,
        ReceiptChecked = MDNSent,
        RECENT = Recent, IMAP4MsgFlagRecent = Recent,
        FlaggedToDo = ToDo,
        FlaggedSent = Sent
    }
}
