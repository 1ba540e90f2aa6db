/*
 * Backs up a mailbox by reading it over POP3, as a source provider. DoLogin reads the greeting and
 * sends USER and PASS. DoGetMessagesCount uses STAT. DoReadMessage asks for the message's unique
 * id with UIDL and fetches it with RETR. It collects the body lines up to the terminating "." line
 * and hands the body and a message record to the backup writer. Every reply that is checked must
 * start with "+OK"; otherwise a server exception carries the given context and the server's line.
 */
using MailMsgMigrMng;
using System;
using System.IO;

namespace TCPmailsrvprovider
{
  //*******************************************************************************************
  //*******************************************************************************************
  public class POP3MailSrvProvider : TCPMailSrvBackupProvider {
    private const string A_OK = @"+OK";
    //*****************************************************************************************
    public POP3MailSrvProvider()
      : base(MailSrvProviderFlags.SourceProvider,
      MigrTcpClient.LOCAL_HOST, MigrTcpClient.STDPORT_POP3) {
    }
    //*****************************************************************************************
    public override string IdString {
      get {
        return "POP3";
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
      if (ServerAnswer.StartsWith(A_OK)) {
        // The rest of a "+OK" greeting, trimmed, becomes the version string.
        m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();
        return true;
      }
      return false;
    }
    //*****************************************************************************************
    protected override void DoLogin(CMailAccount MailAccount) {
      // The base call makes sure a connection exists before the greeting is read.
      base.DoLogin(MailAccount);
      // см RFC 1939 http://tools.ietf.org/html/rfc1939
      // read signature

      ReadAnswer(true, "Server helo failed");

      // Extra data after the greeting line is dropped so the next line read is the reply to USER.
      EmptyReciveBuffer();

      SendLine(string.Format("USER {0}", MailAccount.UserName));

      ReadAnswer(true, "User name failed");

      // The log gets "PASS *****" instead of the real command.
      SendLineWithAlternativeLog(string.Format("PASS {0}", MailAccount.UserPassword),
                                 "PASS *****");

      ReadAnswer(true, "Login failed");
    }
    //*****************************************************************************************
    protected override void DoLogout() {
      SendLine("QUIT");
      EmptyReciveBuffer();
      base.DoLogout();
    }
    //*****************************************************************************************
    protected string ReadAnswer(bool Check, string InfoMsg) {
      string sAnswer = ReadLine();
      if (Check) {
        CheckAnswer(sAnswer, true, InfoMsg);
      }
      
      return sAnswer;
    }
    //*****************************************************************************************
    protected bool CheckAnswer(string ServerAnswer, bool RaiseError, string InfoMsg) {
      bool ret = ServerAnswer.StartsWith(A_OK);
      if (!ret && RaiseError) {
        if (InfoMsg != null) {
          // The context is prepended, e.g. "Login failed. Server answer -ERR denied".
          ServerAnswer = string.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);
        }
        throw new MailSrvProviderServerException(ServerAnswer);
      }
      return ret;
    }
    //*****************************************************************************************
    protected override int DoGetMessagesCount() {
      SendLine("STAT");
      string[] parts = ParseAnswer(ReadAnswer(true, "Get message count failed"));
      // A reply of "+OK 3 1200" splits into three parts, and parts[1] gives 3 messages.
      return int.Parse(parts[1]);
    }
    //*****************************************************************************************
    protected override void DoReadMessage(int MessageNumber, CMailAccount MailAccount, MailBackupWriter dumper) {
      MailSrvProvider.CheckBreak();

      // POP3 numbers messages from 1, so the zero-based index is shifted by one.
      SendLine(string.Format("UIDL {0}", MessageNumber + 1));
      string[] parts = ParseAnswer(ReadAnswer(true, "UIDL message failed"));

      string msgSourceId = null;
      // The id is parts[2] for a reply like "+OK 1 abc"; with only two parts it is taken from
      // parts[1].
      if (parts.Length <= 2) {
        msgSourceId = parts[1];
      }else {
        msgSourceId = parts[2];
      }
      
      SendLine(string.Format("RETR {0}", MessageNumber + 1));
      parts = ParseAnswer(ReadAnswer(true, "Read message failed"));
      
      // определим размер входного потока
      int ByteCount = -1;
      try {
        // "+OK 1532 octets" gives 1532; an unparsable reply leaves -1, and then every line is
        // checked for the end marker.
        ByteCount = int.Parse(parts[1]);
      }catch(Exception e) {
        MailLogger.Debug("Get message length failed", e.Message);
      }
      // читаем поток до символа конца сообщения
      int length = 0;
      MemoryStream memoryStream = new MemoryStream();
      while (true)
      {
        byte[] line = ReadByteLine(false);
        // The end marker is accepted only after at least the announced number of bytes has been
        // collected. Because ReadByteLine(false) keeps CRLF, the marker line is exactly three
        // bytes, ".\r\n".
        if (ByteCount < 0 || length >= ByteCount)
        {
          if (line.Length == 3 && line [0] == '.')
          {
            MailLogger.Debug("End row found.");
            MailMessage mailMessage = new MailMessage(msgSourceId);
            // The stream is rewound so the writer saves the body from its first byte.
            memoryStream.Position = 0;
            mailMessage.BodyPath = dumper.SaveMailMessageBodyFromStream(MailAccount, memoryStream);
            
            MailLogger.Debug("Dump message");
            dumper.DumpMessage(mailMessage);
            MailLogger.Debug("Dump message Ok");
            break;
          }
        }
        // A line that starts with '.' comes byte-stuffed (RFC 1939): its first '.' is dropped.
        int stuffed = (line.Length > 0 && line[0] == '.') ? 1 : 0;
        memoryStream.Write(line, stuffed, line.Length - stuffed);
        // The count includes each line's CRLF but not a removed stuffing dot, and it is compared
        // with the size from the RETR reply.
        length += line.Length - stuffed;
      }
      MailLogger.Debug(string.Format("Input message Len = {0}, internal count = {1}", ByteCount, length));
    }
    //*****************************************************************************************
    protected string[] ParseAnswer(string SeverAnswer) {
      // Splits on single spaces, so two spaces in a row give an empty part.
      return SeverAnswer.Split(new char[]{' '});
    }

  } // public class POP3MailSrvProvider : TCPMailSrvBackupProvider
}
