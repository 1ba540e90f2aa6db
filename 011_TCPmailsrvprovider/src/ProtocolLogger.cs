using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MailKit;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
  /// <summary>
  /// IProtocolLogger implementation use to log ImapClient protocol
  /// </summary>
  public class ProtocolLogger : IProtocolLogger
  {
    /// <summary>
    /// Splits a logged chunk into lines, since one write may carry several commands or reply lines.
    /// </summary>
    readonly Regex splitter = new Regex(@"[\r\n]+");
    readonly Regex loginCommand = new Regex("^(?<tag>\\S+) LOGIN (?<user>\\S+) ");
    readonly Regex authCommand = new Regex("^(?<tag>\\S+) (AUTHENTICATE|AUTH) ");
    readonly Regex appendCommand = new Regex("^(?<tag>\\S+) APPEND ");
    readonly Regex fetchCommand = new Regex("^(?<tag>\\S+) UID FETCH \\d+ \\(BODY\\.PEEK\\[\\]\\)");
    /// <summary>
    /// Tags end with a space, so a server line starting with "tag " marks the tagged completion of
    /// the skipped command.
    /// </summary>
    string skippedClientDataTag;
    string skippedServerDataTag;
    bool skippedClientDataSecret;
    List<string> skippedClientDataLines = new List<string>();
    List<string> skippedServerDataLines = new List<string>();

    /// <summary>
    /// Initialize a new instance of the <see cref="ProtocolLogger"/> class.
    /// </summary>
    public ProtocolLogger()
    {
    }
    /// <summary>
    /// Logs the connection.
    /// </summary>
    /// <param name="uri">The URI.</param>
    public void LogConnect(Uri uri)
    {
      MailLogger.Debug(string.Format("Connected to {0}", uri));
    }

    /// <summary>
    /// Logs the client data.
    /// </summary>
    /// <param name="buffer">The buffer containing the data being logged.</param>
    /// <param name="offset">The offset of the first byte to log.</param>
    /// <param name="count">The number of bytes to log.</param>
    /// <remarks>
    /// Logs a sequence of bytes sent by the client to the server.
    /// </remarks>
    public void LogClient(byte[] buffer, int offset, int count)
    {
      string s = System.Text.Encoding.ASCII.GetString(buffer, offset, count).TrimEnd();
      foreach (string l in splitter.Split(s))
      {
        // While an AUTHENTICATE or APPEND is still running, its client lines are collected rather
        // than logged; auth lines are stored masked.
        if (!string.IsNullOrEmpty(skippedClientDataTag)) {
          skippedClientDataLines.Add(skippedClientDataSecret ? "*****" : l);
          if (skippedClientDataLines.Count == 1) {
            MailLogger.Debug("> ...skipped");
          }
          continue;
        }
        Match loginMatch = loginCommand.Match(l);
        // The LOGIN line is logged with the user name and the password replaced by asterisks.
        if (loginMatch.Success) { // hide user name
          MailLogger.Debug(string.Format("> {0} LOGIN {1} *****",
            loginMatch.Groups["tag"].Value, loginMatch.Groups["user"].Value));
          skippedClientDataTag = loginMatch.Groups["tag"].Value + " ";
          skippedClientDataSecret = true;
          skippedClientDataLines.Clear();
          continue;
        }
        Match authMatch = authCommand.Match(l);
        if (authMatch.Success) {
          MailLogger.Debug(string.Format("> {0} {1} *****",
            authMatch.Groups["tag"].Value, authMatch.Groups[1].Value));
          skippedClientDataTag = authMatch.Groups["tag"].Value + " ";
          skippedClientDataSecret = true;
          skippedClientDataLines.Clear();
          continue;
        }
        MailLogger.Debug("> " + l);
        // An APPEND line is logged, but the message literal that follows is collected instead of
        // printed.
        Match appendMatch = appendCommand.Match(l);
        if (appendMatch.Success) {
          skippedClientDataTag = appendMatch.Groups["tag"].Value + " ";
          skippedClientDataSecret = false;
          skippedClientDataLines.Clear();
          continue;
        }
        Match fetchMatch = fetchCommand.Match(l);
        // The body of a full message fetch sent by the server is collected instead of logged.
        if (fetchMatch.Success) {
          skippedServerDataTag = fetchMatch.Groups["tag"].Value + " ";
          skippedServerDataLines.Clear();
          continue;
        }
      }
    }
    /// <summary>
    /// Log client skipped data
    /// </summary>
    public void LogClientSkippedData()
    {
      MailLogger.Debug(string.Format("Skipped client data:\r\n{0}",
        string.Join("\r\n", skippedClientDataLines)));
    }

    /// <summary>
    /// Logs the server data.
    /// </summary>
    /// <param name="buffer">The buffer containing the data being logged.</param>
    /// <param name="offset">The offset of the first byte to log.</param>
    /// <param name="count">The number of bytes to log.</param>
    /// <remarks>
    /// Logs a sequence of bytes sent by the server to the client.
    /// </remarks>
    public void LogServer(byte[] buffer, int offset, int count)
    {
      string s = System.Text.Encoding.ASCII.GetString(buffer, offset, count).TrimEnd();
      foreach (string l in splitter.Split(s))
      {
        // The tagged completion ends skipping, and the completion line itself is then logged.
        if (!string.IsNullOrEmpty(skippedServerDataTag) &&
            l.StartsWith(skippedServerDataTag)) {
          skippedServerDataTag = string.Empty;
        }
        if (!string.IsNullOrEmpty(skippedClientDataTag) &&
            l.StartsWith(skippedClientDataTag)) {
          skippedClientDataTag = string.Empty;
        }
        if (!string.IsNullOrEmpty(skippedServerDataTag)) {
          skippedServerDataLines.Add(l);
          if (skippedServerDataLines.Count == 1) {
            MailLogger.Debug("< ...skipped");
          }
          continue;
        }
        MailLogger.Debug("< " + l);
      }
    }
    /// <summary>
    /// Log server skipped data
    /// </summary>
    public void LogServerSkippedData()
    {
      MailLogger.Debug(string.Format("Skipped server data:\r\n{0}", 
        string.Join("\r\n", skippedServerDataLines)));
    }

    /// <summary>
    /// MailKit's detector of secrets in the client data; LogClient masks logins on its own.
    /// </summary>
    public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

    // IDisposable
    public void Dispose() { }
  }
}
