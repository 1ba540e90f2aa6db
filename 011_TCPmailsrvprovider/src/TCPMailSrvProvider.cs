using System;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
  //*******************************************************************************************
  //*******************************************************************************************
  /// <summary>
  /// The base of the providers that talk a line protocol to a mail server over TCP (POP3, SMTP):
  /// one connection through MigrTcpClient to the server of the parameters Address and Port, with
  /// the read timeout of the parameter Timeout (seconds).
  /// </summary>
  public abstract class TCPMailSrvProvider : MailSrvProvider {
    /// <summary>
    /// The server's version as GetInstalled reads it from the greeting.
    /// </summary>
    protected string m_VersionString;
    private MigrTcpClient m_client = new MigrTcpClient();
    //*****************************************************************************************
    public TCPMailSrvProvider(
      MailSrvProviderFlags MailSrvProviderFlags,
      string ServerName,
      ushort ServerPort):
      base(MailSrvProviderFlags) {
      LoadParameters(new string[]{P_ServerName, P_ServerPort, P_Timeout},
        new string[]{ServerName, ServerPort.ToString(), (m_client.Timeout / 1000).ToString()});
    }
    //*****************************************************************************************
    /// <summary>
    /// True when the server's greeting is the one this protocol expects; sets m_VersionString.
    /// </summary>
    protected abstract bool GetInstalled(string ServerAnswer);
    //*****************************************************************************************
    protected string ServerName {
      get {
        return GetParameterValue(P_ServerName);
      }
    }
    //*****************************************************************************************
    protected ushort ServerPort {
      get {
        return ushort.Parse(GetParameterValue(P_ServerPort));
      }
    }
    //*****************************************************************************************
    private int TimeoutMilliseconds {
      get {
        return int.Parse(GetParameterValue(P_Timeout)) * 1000;
      }
    }
    //*****************************************************************************************
    /// <summary>
    /// Asks the server on a connection of its own and reads its greeting.
    /// </summary>
    public override bool Installed {
      get {
        MigrTcpClient client = new MigrTcpClient();
        try {
          client.Timeout = TimeoutMilliseconds;
          client.Connect(ServerName, ServerPort);
          return GetInstalled(client.ReadLine());
        }catch(Exception e) {
          MailLogger.Debug("TCPMailSrvProvider::Installed", e.Message);
          return false;
        }finally {
          client.Close();
        }
      }
    }
    //*****************************************************************************************
    public override string Version {
      get {
        if (m_VersionString == null && !Installed) {
          return string.Empty;
        }
        return m_VersionString;
      }
    }
    //*****************************************************************************************
    public override string DisplayName {
      get {
        return string.Format("{0} {1}:{2}", IdString, ServerName, ServerPort);
      }
    }
    //*****************************************************************************************
    public override int Priotity {
      get {
        return NORMAL_PRIORITY;
      }
    }
    //*****************************************************************************************
    public override void CloseObjects() {
      Disconnect();
    }
    //*****************************************************************************************
    public bool Connected {
      get {
        return m_client.Connected;
      }
    }
    //*****************************************************************************************
    /// <summary>
    /// Connects unless connected; without autoConnect a missing connection is an error.
    /// </summary>
    protected void CheckConnected(bool autoConnect) {
      if (Connected) {
        return;
      }
      if (!autoConnect) {
        throw new MailSrvProviderConnectException(string.Format("Not connected to {0}", DisplayName));
      }
      LogConnectStarted();
      m_client.Timeout = TimeoutMilliseconds;
      DoConnect();
      LogConnectFinished();
    }
    //*****************************************************************************************
    /// <summary>
    /// Ends the session (DoDisconnect) while the connection stands, and drops the socket in any
    /// case.
    /// </summary>
    protected void Disconnect() {
      try {
        if (Connected) {
          DoDisconnect();
        }
      }catch(Exception e) {
        MailLogger.Debug("TCPMailSrvProvider::Disconnect", e.Message);
      }finally {
        m_client.Close();
      }
    }
    //*****************************************************************************************
    protected virtual void DoConnect() {
      m_client.Connect(ServerName, ServerPort);
    }
    //*****************************************************************************************
    protected virtual void DoDisconnect() {
      m_client.Close();
      LogDisconnect();
    }
    //*****************************************************************************************
    protected void SendLine(string Data) {
      SendLineWithAlternativeLog(Data, Data);
    }
    //*****************************************************************************************
    /// <summary>
    /// Sends Data and logs LogData in its place (e.g. a password masked).
    /// </summary>
    protected void SendLineWithAlternativeLog(string Data, string LogData) {
      MailLogger.Debug("Send", LogData);
      m_client.SendLine(Data);
    }
    //*****************************************************************************************
    protected void SendBytes(byte[] Data) {
      m_client.SendBytes(Data);
    }
    //*****************************************************************************************
    protected string ReadLine() {
      string line = m_client.ReadLine();
      MailLogger.Debug("Received", line);
      return line;
    }
    //*****************************************************************************************
    protected byte[] ReadByteLine(bool SkipCLRF) {
      return m_client.ReadByteLine(SkipCLRF);
    }
    //*****************************************************************************************
    protected void EmptyReciveBuffer() {
      m_client.EmptyReciveBuffer();
    }
  }
}
