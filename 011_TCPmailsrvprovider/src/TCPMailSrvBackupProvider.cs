/*
 * Base for source providers that back up a mailbox by logging in, counting messages and reading
 * them one by one. DoBackupMessages logs in, records the account in LoginAccount, and runs
 * DoReadMessages. It then always logs out and clears the account, even when reading fails. Login
 * disconnects and calls DoLogin up to MaxLoginAttempts times, pausing one second between attempts.
 * DoReadMessages asks DoGetMessagesCount for the total and calls DoReadMessage for each index from
 * 0. Here those two members only throw, and DoLogin only makes sure a connection exists.
 */
using System;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
  //*******************************************************************************************
  //*******************************************************************************************
  public abstract class TCPMailSrvBackupProvider : TCPMailSrvProvider {
    private CMailAccount m_loginAccount;
    /// <summary>
    /// Login runs DoLogin this many times at most; the default is a single attempt.
    /// </summary>
    private int m_maxLoginAttempts = 1;
    //*****************************************************************************************
    public TCPMailSrvBackupProvider(
      MailSrvProviderFlags MailSrvProviderFlags,
      string ServerName,
      ushort ServerPort):
      base(MailSrvProviderFlags, ServerName, ServerPort) {
    }
    //*****************************************************************************************
    public int MaxLoginAttempts
    {
      set
      {
        m_maxLoginAttempts = value;
      }
    }

    //*****************************************************************************************
    protected CMailAccount LoginAccount {
      get {
        return m_loginAccount;
      }
    }
    //*****************************************************************************************
    protected override bool DoCheckAccount(CMailAccount MailAccount) {
      // A failed login surfaces as an exception from Login, not as a false result.
      Login(MailAccount);
      DoLogout();
      return true;
    }
    //*****************************************************************************************
    protected override void DoBackupMessages(CMailAccount MailAccount, MailBackupWriter Dumper) {
      Login(MailAccount);
      try {
        // LoginAccount is set only after a successful login, and DoReadMessages reads it for
        // logging and errors.
        m_loginAccount = MailAccount;
        DoReadMessages(MailAccount, Dumper);
      }finally {
        // The nested finally clears the account even if logout throws.
        try {
          DoLogout();
        }finally {
          m_loginAccount = null;
        }
      }
    }
    //*****************************************************************************************
    protected void Login(CMailAccount MailAccount) {
      for (int p = 0; p < m_maxLoginAttempts; p++) {
        try {
          // Each attempt starts from a closed connection.
          Disconnect();
          // connect
          DoLogin(MailAccount);
          break;
        }catch (Exception e) {
          MailLogger.Debug(
            Translator.Format(
                     "ERR_AUTHENTICATION_FAILED",
                     this.DisplayName,
                     MailAccount.DisplayName),
                   e.ToString());
          // With 3 attempts, failures at attempts 0 and 1 sleep one second and retry, and a
          // failure at attempt 2 is thrown.
          if (p < m_maxLoginAttempts - 1) {
            System.Threading.Thread.Sleep(1000);
            continue;
          }
          // Connection failures keep their type; every other error becomes an account exception
          // that keeps the original as its inner exception.
          if (e is MailSrvProviderConnectException) {
            throw;
          }
          throw new MailSrvProviderAccounException(
            Translator.Format(
              "ERR_AUTHENTICATION_FAILED", this.DisplayName, MailAccount.DisplayName), e);
        }
      }
    }
    //*****************************************************************************************
    protected virtual void DoLogin(CMailAccount MailAccount) {
      CheckConnected(true);
    }
    //*****************************************************************************************
    protected virtual void DoLogout()
    {
      Disconnect();
    }
    //*****************************************************************************************
    protected virtual void DoReadMessages(
      CMailAccount MailAccount,
      MailBackupWriter Dumper)
    {
      int count = 0;
      try {
        count = DoGetMessagesCount();
      }catch (Exception e) {
        MailLogger.Debug("TCPMailSrvBackupProvider::DoGetMessagesCount", e.ToString());
        // Any failure while counting becomes an account exception naming the user and provider.
        throw new MailSrvProviderAccounException(
          Translator.Format(
            "ERR_GET_MESSAGE_COUNT",
            LoginAccount.UserName, DisplayName), e);
      }
      LogMessageCount(count, LoginAccount);

      int i = 0;
      int skiped = 0;
      
      // The index advances after success and after a skipped failure alike, so each message is
      // tried once.
      while (i < count) {
        try {
          MailLogger.Debug("Start read message number " + i.ToString());
          DoReadMessage(i, MailAccount, Dumper);
          MailLogger.Debug("End read message number " + i.ToString());
          i++;
        }catch (Exception e) {
          LogReadMessageFailed(string.Format("{0}/{1}", MailAccount.UserName, i), e.Message);
          MailLogger.Debug(e.ToString());
          // Errors that CanCotinueWork rejects end the whole read and are rethrown.
          if (!CanCotinueWork(e)) {
            throw;
          }
          // An account exception stops reading quietly, without rethrowing, and the remaining
          // messages are not read.
          if (e is MailSrvProviderAccounException) {
            break;
          }
          skiped++;
          i++;
        }
      }
    }
    //*****************************************************************************************
    protected virtual int DoGetMessagesCount()
    {
      // Subclasses must override this and DoReadMessage; the defaults throw NotSupportedException.
      throw new NotSupportedException("DoGetMessagesCount");
    }
    //*****************************************************************************************
    protected virtual void DoReadMessage(
      int MessageNumber,
      CMailAccount MailAccount,
      MailBackupWriter dumper)
    {
      throw new NotSupportedException("DoReadMessage");
    }
  }
}
