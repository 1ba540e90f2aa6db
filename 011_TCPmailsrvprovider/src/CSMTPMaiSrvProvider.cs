/*
 * Restores backed-up messages into a mail server over SMTP, as a target provider. DoConnect waits
 * for the 220 greeting. DoCheckAccount resets any open session, sends HELO with the local machine
 * name, and checks the mailbox with VRFY. DoRestoreMessage runs that account check first. It then
 * takes the envelope sender from the message's From header and sends MAIL FROM, RCPT TO and DATA.
 * It streams the stored body line by line and closes with a lone ".". After each command, one of
 * the CheckAnswer overloads reads exactly one reply line and compares its start with the expected
 * reply codes.
 */
using System;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
  //*******************************************************************************************
  //*******************************************************************************************
  public class CSMTPMaiSrvProvider : TCPMailSrvProvider {
    private const string A_220 = "220";
    private const string A_354 = "354";
    private const string A_250 = "250";
    private const string A_551 = "551";
    //*****************************************************************************************
    public CSMTPMaiSrvProvider() : base(MailSrvProviderFlags.TargetProvider,
      MigrTcpClient.LOCAL_HOST, MigrTcpClient.STDPORT_SMTP) {
    }
    //*****************************************************************************************
    public override string IdString {
      get {
        return "SMTP";
      }
    }
    //*****************************************************************************************
    public override bool Available {
      get {
        return true;
      }
    }
    //*****************************************************************************************
    protected override bool GetInstalled(string ServerAnswer) {
      if (ServerAnswer.StartsWith(A_220)) {
        // The text after the 220 code, trimmed, becomes the version string; for example "220 mail
        // ready" yields "mail ready".
        m_VersionString = ServerAnswer.Substring(A_220.Length, ServerAnswer.Length - A_220.Length).Trim();
        return true;
      }
      return false;
    }
    //*****************************************************************************************
    protected override bool DoCheckAccount(CMailAccount MailAccount) {
      string cmd;
      if (Connected) {
        try {
          MailLogger.Debug("Reset");

          // Unread bytes are discarded first, so the next line read is the reply to RSET and not
          // leftover data.
          EmptyReciveBuffer();
          
          SendLine("RSET");
          CheckAnswer();
        }catch (Exception e) {
          // A failed reset closes the connection rather than going on in a session of unknown
          // state.
          MailLogger.Debug("Can not reset", e.ToString());
          Disconnect();
        }
      }

      CheckConnected(true);
      cmd = string.Format("HELO {0}", Environment.MachineName);
      MailLogger.Debug("Say hello", cmd);
      SendLine(cmd);
      // проверяем ответ
      CheckAnswer();
      // Whatever the server sent after the first HELO reply line is dropped before VRFY, so it is
      // not read as the VRFY reply.
      EmptyReciveBuffer();
      MailLogger.Debug("Hello Ok");

      cmd = string.Format("VRFY {0}", MailAccount.UserNameWithDomain);
      MailLogger.Debug("Vrfy with domain", cmd);
      SendLine(cmd);
      //  проверяем ответ
      try {
        // Both 250 and 551 count as success; any other reply throws and leads to the second try
        // with the bare user name.
        CheckAnswer(new string[]{A_250, A_551});
      }catch (Exception e) {
        MailLogger.Debug("Vrfy with domain failed", e.Message);

        // The second VRFY is sent only when the bare name differs from the name with domain;
        // otherwise the check fails at once.
        if (MailAccount.UserName != MailAccount.UserNameWithDomain) {
          cmd = string.Format("VRFY {0}", MailAccount.UserName);
          MailLogger.Debug("Vrfy with UserName", cmd);
          SendLine(cmd);
          //  проверяем ответ
          try {
            CheckAnswer(new string[]{A_250, A_551});
          }catch (Exception e1) {
            MailLogger.Debug("Vrfy with UserName failed", e1.Message);
            return false;
          }
        }else {
          return false;
        }
      }
      MailLogger.Debug("Vrfy ok");

      return true;
    }
    //*****************************************************************************************
    // http://tools.ietf.org/html/rfc821
    protected override void DoRestoreMessage(
      CMailAccount mailAccount,
      MailMessage mailMessage,
      MailBackupReader mailBackupReader) {
      
      // A false account check stops the restore before any envelope command is sent.
      if (!CheckAccount(mailAccount)) {
        throw new MailSrvProviderAccounException("CheckAccount failed");
      }

      // The body's bytes as the dump holds them (8-bit mail too).
      System.IO.MemoryStream body = new System.IO.MemoryStream();
      // The body is copied whole into memory because CRfc822Reader is built from a byte array.
      using (System.IO.Stream stream = mailBackupReader.GetMailMessageBodyAsStream(mailMessage)) {
        stream.CopyTo(body);
      }
      CRfc822Reader reader = new CRfc822Reader(body.ToArray());
      MailLogger.Debug("Try get From");
      string from = reader.From;
      
      int indxFrom = from.IndexOf('<');
      int indxTo = from.IndexOf('>');

      // An unmatched or reversed bracket empties the value. When neither bracket is present, both
      // indexes are -1, so the third test also empties it.
      if (indxFrom >= 0 && indxTo < 0 ||
          indxTo > 0 && indxFrom < 0 ||
          indxFrom >= indxTo) {
        from = string.Empty; 
      }

      if (indxFrom >= 0 && indxTo > 0 && indxFrom < indxTo) {
        from = from.Substring(indxFrom + 1, indxTo - indxFrom - 1);
      }

      // An empty sender is replaced by the account's user name.
      if (from == string.Empty)
        from = mailAccount.UserName;
      from = "<" + from + ">";

      string cmd = string.Format("MAIL FROM:{0}", from);
      MailLogger.Debug("Send From", cmd);
      SendLine(cmd);
      CheckAnswer();
      MailLogger.Debug("From Ok");

      // RCPT uses the same fallback as VRFY: the name with domain first, then the bare name. A
      // final failure becomes an account exception that carries the server error.
      cmd = string.Format("RCPT TO:<{0}>", mailAccount.UserNameWithDomain);
      MailLogger.Debug("Rcpt with domain", cmd);
      SendLine(cmd);
      try {
        CheckAnswer();
      }catch (Exception e) {
        MailLogger.Debug("RCPT with domain failed", e.ToString());
        if (mailAccount.UserName != mailAccount.UserNameWithDomain) {
          cmd = string.Format("RCPT TO:<{0}>", mailAccount.UserName);
          MailLogger.Debug("Rcpt with UserName", cmd);
          SendLine(cmd);
          try {
            CheckAnswer();
          }catch (Exception e1) {
            MailLogger.Debug("RCPT with UserName failed", e1.ToString());
            throw new MailSrvProviderAccounException("RCPT failed", e1);
          }
        }else {
          throw new MailSrvProviderAccounException("RCPT failed", e);
        }
      }
      MailLogger.Debug("Rcpt Ok");

      MailLogger.Debug("Data ");
      SendLine("DATA");
      //  проверяем ответ
      CheckAnswer(A_354);
      MailLogger.Debug("Data Ok");
      
      MailLogger.Debug("Send body");
      // BeginRead returns a value that EndRead needs. The finally block hands it back even when
      // sending fails.
      int rnd = reader.BeginRead();
      byte[] data;
      try {
        while ((data = reader.ReadByteLine(true, false, false)) != null)
        {
          // Each returned line is sent as raw bytes without re-encoding; a null result ends the
          // body.
          SendBytes(data);
        }
      }finally {
        reader.EndRead(rnd);
      }
      // The lone "." line ends the data, and the server's acceptance is checked for 250.
      SendLine(".");
      //  проверяем ответ
      CheckAnswer();
      MailLogger.Debug("Send body Ok");
    }
    //*****************************************************************************************
    protected override void DoConnect()
    {
      base.DoConnect();
      // A new connection is usable only after the 220 greeting.
      CheckAnswer(A_220);
      EmptyReciveBuffer();
    }
    //*****************************************************************************************
    protected override void DoDisconnect()
    {
      MailLogger.Debug("Quit ");
      // The reply to QUIT is discarded unchecked, so base.DoDisconnect runs even when the server's
      // answer is unexpected.
      SendLine("QUIT");
      EmptyReciveBuffer();
      base.DoDisconnect();
    }
    //*****************************************************************************************
    public void CheckAnswer()
    {
      CheckAnswer(A_250);
    }
    //*****************************************************************************************
    public void CheckAnswer(string waitanswer)
    {
      // ReadLine returns one line without its CRLF; only a prefix match is needed, so "250 OK"
      // passes and "550 no such user" throws.
      string answer = ReadLine();
      if (!answer.StartsWith(waitanswer)) {
        throw new MailSrvProviderServerException("Error! Server answer " + answer);
      }
    }
    //*****************************************************************************************
    public void CheckAnswer(string[] waitanswer)
    {
      string answer = ReadLine();
      // The first matching code returns; a line that matches none, or an empty array, throws with
      // the server line in the message.
      for (int i = 0; i < waitanswer.Length; i++)
      {
        if (answer.StartsWith(waitanswer[i])) {
          return;
        }
      }
      throw new MailSrvProviderServerException("Error! Server answer " + answer);
    }
  }
}
