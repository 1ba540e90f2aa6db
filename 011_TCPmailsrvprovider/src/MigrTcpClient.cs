/*
 * Line-oriented TCP client that keeps its own receive buffer in front of the socket. m_buffer
 * holds bytes already taken from the socket, and m_bufferPosition counts the valid bytes at its
 * front. ReadSocket fills that buffer by polling DataAvailable with short sleeps until data
 * arrives or the timeout passes. ReadBytes serves requests from the buffer and refills it as
 * needed. ReadByteLine peeks at buffered data to find CRLF and then consumes just the line. Sends
 * go out in chunks no larger than the socket's send buffer. Connect must be called before sending
 * or reading. Socket errors are rethrown as MailSrvProvider exception types.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
  //*******************************************************************************************
  //*******************************************************************************************
  public class MigrTcpClient
  {
    /// <summary>
    /// Constants
    /// </summary>
    public const string LOCAL_HOST = @"localhost";
    public const ushort STDPORT_POP3 = 110;
    public const ushort STDPORT_IMAP4 = 143;
    public const ushort STDPORT_SMTP = 25;

    private MyTcpClient m_tcpClient;
    private byte[] m_buffer;
    private int m_bufferPosition;
    /// <summary>
    /// Default receive buffer size in bytes; the array is created lazily in ReadSocket with this
    /// size.
    /// </summary>
    private int m_reciveBufferSize = 1024;
    /// <summary>
    /// Timeout in milliseconds. It is used as the send timeout and as the limit on idle time while
    /// ReadSocket waits for data.
    /// </summary>
    private int m_timeout = 60 * 1000; // 60 seconds

    //*****************************************************************************************
    public MigrTcpClient() {
    }

    //*****************************************************************************************
    private static byte[] CLRF = new byte[]{13, 10};

    //*****************************************************************************************
    public bool Connected {
      get {
        // MyTcpClient.Connected reads the socket's own Connected flag, which reflects the state at
        // the last I/O operation.
        return (m_tcpClient != null) && m_tcpClient.Connected;
      }
    }
    //*****************************************************************************************
    public void Connect(string HostName, ushort Port)
    {
      DoConnect(HostName, Port);
    }
    //***************************************************************************
    public void Close()
    {
      Disconnect();
    }
    //*****************************************************************************************
    public int Timeout {
      get {
        return m_timeout;
      }
      set {
        // Values below 10000 ms are raised to 10000, so 5000 becomes 10000.
        if (value < 10000) {
          value = 10000;
        }
        m_timeout = value;
      }
    }
    //*****************************************************************************************
    public int ReciveBufferSize {
      get {
        return m_reciveBufferSize;
      }
      set {
        // Resizing drops m_buffer, so it is refused while bytes are still buffered; values below
        // 512 become 512.
        if (m_bufferPosition > 0) {
          throw new NotSupportedException("Recive buffer is not empty!");
        }
        
        if (value < 512) {
          value = 512;
        }
        m_reciveBufferSize = value;
        m_buffer = null;
      }
    }
    //*****************************************************************************************
    public bool GetDataAvailable() {
      return Connected && m_tcpClient.GetStream().DataAvailable;
    }
    //*****************************************************************************************
    protected void Disconnect()
    {
      if (m_tcpClient != null) {
        // The socket is closed, then the client. The field is set to null so CheckConnected
        // reports "Call Connect first!".
        if(m_tcpClient.Client != null)
          m_tcpClient.Client.Close();
        
        m_tcpClient.Close();
        m_tcpClient = null;
      }
    }
    //*****************************************************************************************
    protected void DoConnect(string HostName, ushort Port)
    {
      // Connecting again closes any live connection first.
      if (Connected) {
        Close();
      }

      try {
        m_tcpClient = new MyTcpClient();
        m_tcpClient.Connect(HostName, Port);
        // Only the send timeout is set on the socket; reads never block in Read because ReadSocket
        // waits on DataAvailable.
        m_tcpClient.SendTimeout = Timeout;
      }catch(Exception e) {
        // A failed connect leaves the field null, so Connected stays false.
        m_tcpClient = null;
        throw new MailSrvProviderConnectException(
          string.Format("Can not connect to {0}:{1}.", HostName, Port), e);
      }
    }
 
    //*****************************************************************************************
    protected void CheckConnected() {
      // Throws NotSupportedException when Connect was never called, and
      // MailSrvProviderConnectException when a connection existed but is gone.
      if (m_tcpClient == null) {
        throw new NotSupportedException("Call Connect first!");
      }

      if (!Connected) {
        throw new MailSrvProviderConnectException("Connestion lost");
      }
    }
    //*****************************************************************************************
    public void SendLine(string Data)
    {
      // The text is encoded with Encoding.Default, and CRLF is appended.
      byte[] bdata = System.Text.Encoding.Default.GetBytes(Data);
      byte[] bbuff = new byte [bdata.Length + CLRF.Length];
      Array.Copy(bdata, 0, bbuff, 0, bdata.Length);
      Array.Copy(CLRF, 0, bbuff, bdata.Length, CLRF.Length);
      SendBytes(bbuff);
    }
    //*****************************************************************************************
    public void SendCLRF()
    {
      SendBytes(CLRF);
    }
    //*****************************************************************************************
    public void SendBytes(byte[] data)
    {
      CheckConnected();
      try {
        int l = 0;
        while (l < data.Length) {
          MailSrvProvider.CheckBreak();
          int lenght = data.Length - l;
          // Each write is capped at SendBufferSize; 20000 bytes with an 8192-byte send buffer go
          // out as 8192, 8192 and 3616.
          if (lenght > m_tcpClient.SendBufferSize) {
            lenght = m_tcpClient.SendBufferSize;
          }
          m_tcpClient.GetStream().Write(data, l, lenght);
          l += lenght;
        }
      }catch(Exception e) {
        MailLogger.Debug("MigrTcpClient::SendBytes", e.ToString());
        // Server exceptions pass through; any other error is wrapped with the key
        // "ERR_TCP_WRITE_DATA".
        if (e is MailSrvProviderServerException) {
          throw;
        }

        throw new MailSrvProviderServerException("ERR_TCP_WRITE_DATA", e);
      }
    }
     //*****************************************************************************************
    public void ReadBytes(byte[] data)
    {
      // Loops until the whole array is filled; each pass can block in ReadSocket or end with its
      // timeout exception.
      int offset = 0;
      int count = data.Length;
      while (count > 0) {
        int l = ReadBytes(data, offset, count, false);
        offset += l;
        count -= l;
      }
    }
    //*****************************************************************************************
    /// <param name="data">если null то запрашиваемые данные находяться в m_buffer</param>
    public int ReadBytes(
      byte[] data,
      int offset,
      int count,
      bool Peek)
    {
      // A count of -1 means "whatever is buffered" when data is null, or else the rest of the
      // array. Buffered bytes are served first, and the socket is read only for the part still
      // missing.
      int ret = 0;
      int size = count;
      if (size <= -1) {
        if (data == null) {
          size = m_bufferPosition;
        } else {
          size = data.Length - offset;
        }
      }
      if (m_bufferPosition > 0) {
        int rc = size;
        if (m_bufferPosition < rc) {
          rc = m_bufferPosition;
        }
        // When data is null or is m_buffer itself, the caller reads straight from m_buffer, so no
        // copy is made.
        if (data != null && data != m_buffer) {
          Array.Copy(m_buffer, 0, data, offset, rc);
        }
        size -= rc;
        offset += rc;
        ret += rc;
        // A peek leaves the buffered bytes and their count untouched.
        if (!Peek) {
          m_bufferPosition -= rc;
          if (m_bufferPosition > 0) {
            // The unconsumed bytes move to the front; with 10 buffered and 4 consumed, 6 bytes
            // move to index 0.
            Array.Copy(m_buffer, rc, m_buffer, 0, m_bufferPosition);
          }
        }
        // A count of -1 returns after serving the buffer, without touching the socket, whenever
        // something was buffered.
        if (count == -1 || size <= 0) {
          return ret;
        }
      }
      // With a count of -1 the socket is read for whatever is available; otherwise only the
      // missing size is requested.
      ReadSocket(count < 0 ? count : size);
      int r;
      if (Peek) {
        // Peeked bytes stay at the front of m_buffer, so the whole request is served again.
        r = ReadBytes(data, offset - ret, count, Peek);
        // The recursive peek already counts the bytes served above, so the earlier total is reset
        // to avoid counting them twice.
        ret = 0;
      } else {
        r = ReadBytes(data, offset, count < 0 ? count : size, Peek);
      }
      if (r < 0) {
        r = 0;
      }
      ret += r;
      return ret;
    }
    //*****************************************************************************************
    protected void ReadSocket(int count)
    {
      CheckConnected();
      try {
        if (m_buffer == null) {
          m_buffer = new byte[m_reciveBufferSize];
        }
        
        // The read is limited to the free space after m_bufferPosition.
        int ReadCount = count;
        if (ReadCount == -1) {
          ReadCount = m_buffer.Length - m_bufferPosition;
        }else {
          if (ReadCount > m_buffer.Length - m_bufferPosition) {
            ReadCount = m_buffer.Length - m_bufferPosition;
          }
        }

        // Counts the milliseconds slept since data last arrived; each non-empty read resets it.
        int it = 0;
        while (true) 
        {
          MailSrvProvider.CheckBreak();
          while (m_tcpClient.GetStream().DataAvailable)
          {
            MailSrvProvider.CheckBreak();
            int r;
            r = m_tcpClient.GetStream().Read(m_buffer, m_bufferPosition, ReadCount);
            ReadCount -= r;
            m_bufferPosition += r;
            // A count of -1 returns after the first read; otherwise reading goes on until the
            // requested amount has arrived.
            if (count == -1 || ReadCount <= 0) {
              return;
            }
            if (r > 0)
              it = 0;
          }
          // With the default 60000 ms, about 60 seconds without new data raises the timeout
          // exception.
          if(it > Timeout)
            throw new MailSrvProviderTimeOutException(Translator.GetString("ERR_READ_TIMEOUT"));
          Thread.Sleep(100);
          it += 100;
        }
      }catch(Exception e) {
        MailLogger.Debug("MigrTcpClient::ReadSocket", e.ToString());
        // Timeout and server exceptions pass through; other errors are wrapped with the key
        // "ERR_TCP_READ_DATA".
        if ((e is MailSrvProviderTimeOutException) ||
            (e is MailSrvProviderServerException)) {
          throw;
        }
        
        throw new MailSrvProviderServerException("ERR_TCP_READ_DATA", e);
      }
    }

    //*****************************************************************************************
    public byte[] ReadByteLine(bool SkipCLRF)
    {
      MemoryStream memoryStream = new MemoryStream();
      byte[] ret = new byte[]{};
      while (true) { // цикл по считыванию данных
        // Peeks at all buffered bytes, refilling from the socket when the buffer is empty, and
        // appends them to the line collected so far.
        int l = ReadBytes(null, 0, -1, true);
        memoryStream.Write(m_buffer, 0, l);
        int crflrPosition = -1;
        byte[] memoryStreamBuffer = memoryStream.GetBuffer();
        // The whole collected data is scanned each time, so a CRLF split across two reads is still
        // found.
        for (int i = 0; i < memoryStream.Length - 1; i++) {
          if (memoryStreamBuffer[i] == CLRF[0] && memoryStreamBuffer[i + 1] == CLRF[1]) {
            crflrPosition = i;
            break;
          } 
        }
        if (crflrPosition >= 0) {
          // Only the bytes of this peek up to and including CRLF are consumed. With 5 bytes
          // collected earlier, a peek of 6 and CRLF at 7, 7+2-(11-6)=4 bytes are consumed, and the
          // rest stays buffered for the next line.
          ReadBytes(null, 0, crflrPosition + CLRF.Length - ((int)memoryStream.Length - l), false);
          // оставим последовательность CLRF?
          if (!SkipCLRF) {
            crflrPosition += CLRF.Length;
          }
          ret = new byte[crflrPosition];
          memoryStream.Position = 0;
          memoryStream.Read(ret, 0, ret.Length);

          break;
        }else {
          // No CRLF yet, so the peeked bytes are consumed and the loop reads more.
          ReadBytes(null, 0, l, false);
        }
      }
      return ret;
    }
    //*****************************************************************************************
    public string ReadLine()
    {
      // Decoding as ASCII turns every byte above 127 into '?'.
      byte[] line = ReadByteLine(true);
      // конвертируем в строку
      return new string(System.Text.Encoding.ASCII.GetChars(line));
    }
    //*****************************************************************************************
    public void EmptyReciveBuffer()
    {
      // Buffered bytes are discarded first. The loop then drains whatever the socket already
      // holds, reading into m_buffer with a count of -1 so each pass is consumed without copying.
      m_bufferPosition = 0;
      if (!Connected) {
        return; 
      }
      while (m_tcpClient.GetStream().DataAvailable) {
        MailLogger.Debug("Empty socket buffer start");
        ReadBytes(m_buffer, 0, -1, false);
        MailLogger.Debug("Empty socket buffer end"); 
      }     
    }
  }// public class MigrTcpClient
  //*****************************************************************************
  //*****************************************************************************

  //*****************************************************************************
  //*****************************************************************************
  class MyTcpClient : TcpClient {
    public MyTcpClient() : base() {
    }
    //*****************************************************************************************
    new public System.Net.Sockets.Socket Client {
      get {
        return base.Client;
      }
    }
    //*****************************************************************************************
    new public bool Connected {
      get {
        // Hides TcpClient.Connected and reports the socket's Connected flag instead.
        return Client.Connected;
      }
    }
  }//class MyTcpClient : TcpClient
}
