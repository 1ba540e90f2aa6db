/*
 * Backs up, lists and restores mailboxes of a MailEnable server by working straight on its on-disk
 * store. The store is found through registry values, and account existence is checked through a
 * late-bound COM mailbox object. Backup walks each account folder, reads every .mai message file,
 * and takes its flags from the folder's _index.xml. Restore writes message files into per-folder
 * directories. RegisterRestoredMessages must run after the restores: it drops the old index files,
 * lets the IMAP provider list and select each folder, and then writes the restored flags back into
 * each folder's _index.xml.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
namespace MailEnablemailsrvprovider
{
  using ForeignMigratorCore;
  using MailMsgMigrMng;
  using Microsoft.Win32;
  using System.Reflection;
  using System.Xml;
  using TCPmailsrvprovider;
  public sealed class MailEnableSrvProvider: MailSrvProvider
  {
    /// <summary>
    /// Both registry paths are read through m_baseRegistryKey, so on 64-bit Windows they resolve in
    /// the 32-bit registry view.
    /// </summary>
    private const string MAIL_ENABLE_PATH  = @"SOFTWARE\Mail Enable\Mail Enable";
    private const string MAIL_ENABLE_MAIL_ROOT = @"SOFTWARE\Mail Enable\Mail Enable\connectors\sf";
    /// <summary>
    /// Maps a lower-cased top-level folder name to the name to use instead, and a null value means
    /// the folder is skipped. "contacts" is the only entry, so that folder is excluded in any
    /// letter case from both full backup and listing.
    /// </summary>
    private static readonly Dictionary<string, string> s_predifinedImapFoldersMapping;
    /// <summary>
    /// This counter is static and is never reset, so every instance in the process shares it when
    /// building importN.mai names during restore.
    /// </summary>
    static private int              m_messageCount = 1;
    /// <summary>
    /// These two caches are filled lazily by the properties below and shared by all instances. A
    /// non-null value is never re-read from the registry.
    /// </summary>
    static private string           s_mainEnableMailRootPath;
    static private string           s_mainEnableDataPath;
    static private RegistryKey      m_baseRegistryKey;
    /// <summary>
    /// Resolved once per instance from the COM ProgID. Installed treats null as "not installed",
    /// and DoCheckAccount instantiates it.
    /// </summary>
    private Type mailboxClass;

    static MailEnableSrvProvider()
    {
      // RegistryView.Registry32 is used so that a 64-bit process sees the keys under WOW6432Node
      // as well.
      m_baseRegistryKey
        = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
      s_predifinedImapFoldersMapping = new Dictionary<string, string>();
      s_predifinedImapFoldersMapping["contacts"] = null;
    }

      public MailEnableSrvProvider():
      base(MailSrvProviderFlags.HasMails|MailSrvProviderFlags.HasContacts|
           MailSrvProviderFlags.HasCalendars)
    {
      mailboxClass = GetTypeFromProgID("MEAOPO.MailBox");
    }

    public override bool Installed
    {
      get
      {
        try
        {
          if (mailboxClass == null)
          {
            // if we cant instantiate Mailbox object - no way to go
            return false;
          }

          // getVersion returns null when the main key or all three version values are absent, and
          // that counts as not installed.
          string version = getVersion();
          return null != version;
        }
        catch (Exception ex)
        {
          // Any failure, such as a non-string registry value, is logged and reported as not
          // installed.
          MailLogger.Debug("MailEnableSrvProvider::Installed", ex.Message);
        }

        return false;
      }
    }

    public override string IdString
    {
      get { return "MailEnable"; }
    }

    public override string Version
    {
      get { return getVersion(); }
    }

    public override string DisplayName
    {
      get
      {
        // When no version is registered, Version is null and String.Format renders it as empty,
        // giving "MailEnable v.".
        return String.Format("{0} v.{1}", IdString, Version);
      }
    }

    public override int Priotity
    {
      get { return 30; }
    }

    /// <summary>
    /// Value precedence is "Enterprise Version", then "Professional Version", then "Version". The
    /// result is null only if the key or all three values are missing.
    /// </summary>
    private static string getVersion()
    {
      using (RegistryKey key = m_baseRegistryKey.OpenSubKey(MAIL_ENABLE_PATH))
      {
        if (key == null)
        {
          return null;
        }

        // enterprise has precedence over professional
        string version = (string)key.GetValue("Enterprise Version");
        if (null != version)
        {
          return version;
        }

        version = (string)key.GetValue("Professional Version");
        if (null != version)
        {
          return version;
        }

        return (string)key.GetValue("Version");
      }
    }

    /// <summary>
    /// Puts the late-bound mailbox object into a known state before a lookup: text properties
    /// become empty and numeric ones become -1. Mailbox is not reset here, because setMailboxClass
    /// always sets it next.
    /// </summary>
    private void resetMailboxClass(object mb)
    {
      mailboxClass.InvokeMember("Host", BindingFlags.SetProperty, null, mb,
                                new object[] {String.Empty});
      mailboxClass.InvokeMember("Postoffice", BindingFlags.SetProperty, null, mb,
                                new object[] {String.Empty});
      mailboxClass.InvokeMember("RedirectAddress", BindingFlags.SetProperty, null, mb,
                                new object[] {String.Empty});
      mailboxClass.InvokeMember("RedirectStatus", BindingFlags.SetProperty, null, mb,
                                new object[] {-1});
      mailboxClass.InvokeMember("Size", BindingFlags.SetProperty, null, mb,
                                new object[] {-1});
      mailboxClass.InvokeMember("Status", BindingFlags.SetProperty, null, mb,
                                new object[] {-1});
    }

    /// <summary>
    /// Postoffice takes the domain part and Mailbox takes the user part without the domain.
    /// </summary>
    private void setMailboxClass(object mb, string domain, string username)
    {
      mailboxClass.InvokeMember("Postoffice", BindingFlags.SetProperty, null, mb,
                                new object[] {domain});
      mailboxClass.InvokeMember("Mailbox", BindingFlags.SetProperty, null, mb,
                                new object[] { username });
    }
    private void setMailboxClass(object mb, CMailAccount MailAccount)
    {
      setMailboxClass(mb, MailAccount.DomainName, MailAccount.UserNameWithoutDomain);
    }
    /// <summary>
    /// A fresh COM object is created on each call, so no state carries over between account checks.
    /// </summary>
    protected override bool DoCheckAccount(CMailAccount MailAccount)
    {
      object mb = Activator.CreateInstance(mailboxClass);
      resetMailboxClass(mb);
      setMailboxClass(mb, MailAccount);

      // GetMailBox returns an int status, and only 1 counts as the account existing. Any other
      // value returns false.
      int theirResult = (int) mailboxClass.InvokeMember("GetMailBox",
                                     BindingFlags.InvokeMethod, null,
                                     mb, null);
      return theirResult == 1;
    }

    /// <summary>
    /// This path is looked up in two places. The connector key's "Mail Root Directory" is tried
    /// first, and the main key's "Mail Root" is used only when the connector key is absent. The
    /// value is cached only once it is non-null.
    /// </summary>
    private string mainEnableMailRootPath
    {
      get
      {
        if (s_mainEnableMailRootPath == null)
        {
          using (RegistryKey key = m_baseRegistryKey.OpenSubKey(MAIL_ENABLE_MAIL_ROOT))
          {
            if (key != null)
            {
              s_mainEnableMailRootPath = (string)key.GetValue("Mail Root Directory");
            }
            else
            {
              using (RegistryKey key1 = m_baseRegistryKey.OpenSubKey(MAIL_ENABLE_PATH))
              {
                if (key1 != null)
                {
                  s_mainEnableMailRootPath = (string)key1.GetValue("Mail Root");
                }
                else
                {
                  // This is thrown only when neither key exists. If a key exists without the
                  // value, null is returned and the lookup is retried on the next access.
                  throw new MailSrvProviderConnectException("Can not get Mail root path");
                }
              }
            }
          }
        }

        return s_mainEnableMailRootPath;
      }
    }

    private string mainEnableDataPath
    {
      get
      {
        if (s_mainEnableDataPath == null)
        {
          using (RegistryKey key = m_baseRegistryKey.OpenSubKey(MAIL_ENABLE_PATH))
          {
            // Null when the key or the value is missing. Because null is not cached, every access
            // retries the registry.
            s_mainEnableDataPath = key != null ? (string)key.GetValue("Data Directory") : null;
          }
        }

        return s_mainEnableDataPath;
      }
    }

    /// <summary>
    /// Resolves the directory for a restored message's folder. A null, empty or "inbox" (any case)
    /// name maps to Inbox. Inbox must already exist. Any other folder, nested ones included, is
    /// created on demand.
    /// </summary>
    private string getMailAccountBoxFolder(CMailAccount mailAccount, string folderName)
    {
      bool inbox = string.IsNullOrEmpty(folderName)
                || folderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase);
      string accountFolder = getMailAccountFolder(mailAccount);
      string theirResult = Path.Combine(accountFolder, inbox ? "Inbox" : folderName);
      // Path.Combine drops the account folder when folderName is rooted, and ".." segments can
      // climb out of it. For example, "..\\other" under "D:\\PO\\dom\\MAILROOT\\bob" resolves to
      // "D:\\PO\\dom\\MAILROOT\\other" and is rejected here.
      if (!isInsideFolder(accountFolder, theirResult))
      {
        throw new MailSrvProviderAccounException(
                      String.Format("Mail folder {0} for mailbox {1} is outside of the mailbox folder",
                                    folderName, mailAccount.DisplayName));
      }
      if (!Directory.Exists(theirResult))
      {
        if (inbox)
        {
          throw new MailSrvProviderAccounException(
                        String.Format("Mail account folder {0} for mailbox {1} not found",
                                      theirResult, mailAccount.DisplayName));
        }
        else
        {
          // CreateDirectory also creates missing intermediate levels, so "Archive/2020" yields
          // both directories.
          Directory.CreateDirectory(theirResult);
        }
      }
      return theirResult;
    }
    /// <summary>
    /// The trailing separator keeps a sibling with a longer name from matching. For
    /// "C:\\mail\\bob", the base becomes "C:\\mail\\bob\\", so "C:\\mail\\bob2\\x" fails. The base
    /// folder itself also fails, because it lacks the trailing separator. The comparison ignores
    /// case.
    /// </summary>
    private static bool isInsideFolder(string baseFolder, string path)
    {
      string basePath = Path.GetFullPath(baseFolder)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }
    private string getMailAccountFolder(CMailAccount MailAccount)
    {
      // A relative or root-relative mail root is resolved against the data directory. The leading
      // "\\" is stripped first, because Path.Combine would otherwise discard dataPath. For
      // example, root "\\Postoffices" with data "C:\\ME" gives "C:\\ME\\Postoffices". If the data
      // directory is unknown, the root is used as read.
      string p = mainEnableMailRootPath;
      // UNC path begins with '\\'; a root-relative path begins with a single '\'
      if (p.StartsWith(@"\") && !p.StartsWith(@"\\") || !Path.IsPathRooted(p))
      {
        string dataPath = mainEnableDataPath;
        if (null != dataPath)
        {
          if (p.StartsWith(@"\"))
          {
            p = p.Substring(1);
          }
          p = Path.Combine(dataPath, p);
        }
      }

      // The final layout is <mail root>\\<domain>\\MAILROOT\\<user without domain>.
      p = Path.Combine(p, MailAccount.DomainName); // DomainName
      p = Path.Combine(p, "MAILROOT");
      p = Path.Combine(p, MailAccount.UserNameWithoutDomain); // Mail ID
      return p;
    }
    /// <summary>
    /// Builds a map from each ELEMENT's ID attribute to the text of its FLAGSTATUS child. Keys are
    /// the IDs exactly as stored, and the backup callers look them up by the message file name with
    /// its extension. A missing file gives an empty map. A parse error is swallowed, and the
    /// entries read so far are returned.
    /// </summary>
    private StringDictionary loadMessageFlags(string path)
    {
      StringDictionary theirResult = new StringDictionary();
      path = Path.Combine(path, "_index.xml");
      if (File.Exists(path))
      {
        try
        {
          using (StreamReader reader = new StreamReader(path))
          {
            XmlTextReader xmlReader = new XmlTextReader(reader);
            string currentId = null;
            bool isInTag = false;
            while (xmlReader.Read())
            {
              if (xmlReader.NodeType == XmlNodeType.Element)
              {
                // Every new element clears the flag, so only text directly inside FLAGSTATUS,
                // before any nested element, is collected.
                isInTag = false;
                if (xmlReader.Name == "ELEMENT")
                {
                  currentId = xmlReader.GetAttribute("ID");
                }
                if (xmlReader.Name == "FLAGSTATUS")
                {
                  isInTag = true;
                }
              }
              else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ELEMENT")
              {
                currentId = null;
              }
              else if (xmlReader.NodeType == XmlNodeType.Text && isInTag && currentId != null)
              {
                // When FLAGSTATUS holds several text nodes for one ID, they are joined with a
                // single space.
                if (theirResult.ContainsKey(currentId))
                {
                  theirResult[currentId] = theirResult[currentId] + " " + xmlReader.Value;
                }
                else
                {
                  theirResult.Add(currentId, xmlReader.Value);
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          MailLogger.IgnoreError(ex);
        }
      }

      return theirResult;
    }

    /// <summary>
    /// Streams _index.xml into _index.xml.new, replacing each ELEMENT's FLAGSTATUS text with the
    /// flags entry keyed by the ID without its extension, lower-cased. A FLAGSTATUS with no entry
    /// or an empty entry is left out. All other nodes are copied unchanged. A missing _index.xml
    /// makes the StreamReader throw to the caller.
    /// </summary>
    private void saveMessageFlags(string path, StringDictionary flags)
    {
      path = Path.Combine(path, "_index.xml");
      try
      {
        using (StreamReader reader = new StreamReader(path))
        {
          XmlTextReader xmlReader = new XmlTextReader(reader);
          using (StreamWriter writer = new StreamWriter(path + ".new"))
          {
            XmlTextWriter xmlWriter = new XmlTextWriter(writer);
            // Start tags of elements other than ELEMENT are written by hand, and their end tags
            // later reach the generic WriteNode branch.
            while (xmlReader.Read())
            {
              if (xmlReader.NodeType == XmlNodeType.Element)
              {
                if (xmlReader.Name == "ELEMENT")
                {
                  // Flags arrive keyed by message UID, so an ID such as "123.45.mai" becomes
                  // "123.45" before lookup.
                  var messageNumber = xmlReader.GetAttribute("ID");
                  messageNumber = Path.GetFileNameWithoutExtension(messageNumber);
                  messageNumber = messageNumber.ToLowerInvariant();
                  xmlWriter.WriteStartElement(xmlReader.Name);
                  xmlWriter.WriteAttributes(xmlReader, false);
                  if (xmlReader.IsEmptyElement)
                  {
                    xmlWriter.WriteEndElement();
                  }
                  else
                  {
                    // Moves onto the first child. WriteNode and Skip each advance the reader past
                    // one whole child, so the loop stops at ELEMENT's own end tag.
                    xmlReader.Read();
                    while (xmlReader.NodeType != XmlNodeType.EndElement)
                    {
                      if (xmlReader.Name == "FLAGSTATUS")
                      {
                        if (!flags.ContainsKey(messageNumber))
                        {
                          MailLogger.Debug(
                            String.Format("No message #{0} flags in cache, skip FLAGSTATUS element", messageNumber));
                          xmlReader.Skip();
                        }
                        else if (string.IsNullOrEmpty(flags[messageNumber]))
                        {
                          MailLogger.Debug("Flags are empty, skip FLAGSTATUS element");
                          xmlReader.Skip();
                        }
                        else
                        {
                          xmlWriter.WriteStartElement(xmlReader.Name);
                          xmlWriter.WriteAttributes(xmlReader, false);
                          xmlWriter.WriteString(flags[messageNumber]);
                          xmlWriter.WriteEndElement();
                          xmlReader.Skip();
                        }
                      }
                      else
                      {
                        xmlWriter.WriteNode(xmlReader, false);
                      }
                    }

                    // Closes ELEMENT here. The outer Read then steps past the end tag that the
                    // inner loop stopped on.
                    xmlWriter.WriteEndElement();
                  }
                }
                else
                {
                  xmlWriter.WriteStartElement(xmlReader.Name);
                  xmlWriter.WriteAttributes(xmlReader, false);
                  if (xmlReader.IsEmptyElement)
                  {
                    xmlWriter.WriteEndElement();
                  }
                }
              }
              else
              {
                xmlWriter.WriteNode(xmlReader, false);
              }
            }
          }
        }

        // File.Move cannot overwrite, so a leftover .old is removed before the original is moved
        // aside and .new takes its place.
        if (File.Exists(path + ".old"))
        {
          File.Delete(path + ".old");
        }

        File.Move(path, path + ".old");
        File.Move(path + ".new", path);
      }
      finally
      {
        // Runs on success and on failure alike: after a successful swap it discards the previous
        // copy, and after an error it removes a partial .new.
        if (File.Exists(path + ".old"))
        {
          File.Delete(path + ".old");
        }

        if (File.Exists(path + ".new"))
        {
          File.Delete(path + ".new");
        }
      }
    }

    /// <summary>
    /// Recursively backs up every .mai file under path, including subfolders, whatever their names.
    /// imapPath is the backup folder name, and it grows by Path.Combine with each subdirectory
    /// name.
    /// </summary>
    private void backupMessageFolder(CMailAccount MailAccount,
                                     MailBackupWriter Dumper,
                                     string path, string imapPath, ref int msgCount, ref int errCount)
    {
      MailLogger.Debug("Read folder content", path);
      // Flags are read once per directory and looked up by the file name with its extension, which
      // is the form the _index.xml IDs take.
      StringDictionary flags = loadMessageFlags(path);
      // backup all messages
      foreach (string messageName in Directory.GetFiles(path, "*.mai"))
      {
        // The count includes messages that later fail, so msgCount is the number attempted.
        ++msgCount;
        CheckBreak();
        try
        {
          MailMessage m = new MailMessage(Path.GetFileNameWithoutExtension(messageName)) ;
          m.BodyPath = getMessageBodyPath(MailAccount.UserNameWithoutDomain, imapPath,
                                          messageName);
          Dumper.SaveMailMessageBodyFromFile(m.BodyPath, messageName);
          m.SetFolderName(imapPath);
          if (flags.ContainsKey(Path.GetFileName(messageName)))
          {
            m.MailMessageFlagsFromString(flags[Path.GetFileName(messageName)]);
          }
          Dumper.DumpMessage(m);
        }
        catch (Exception e)
        {
          // An error that CanCotinueWork rejects aborts the whole backup. Otherwise the message is
          // logged and counted in errCount, and the loop goes on.
          if (!CanCotinueWork(e))
            throw;
          LogReadMessageFailed(String.Format("{0}/{1}/{2}", MailAccount.UserName, imapPath, messageName),
             e.Message);
          MailLogger.Debug(e.ToString());
          errCount++;
        }
      }

      // repeat for all child folders
      foreach (string folderName in Directory.GetDirectories(path))
      {
        backupMessageFolder(MailAccount, Dumper, folderName,
                            Path.Combine(imapPath, Path.GetFileName(folderName)), ref msgCount, ref errCount);
      }
    }
    /// <summary>
    /// Backs up only the entries handed out by GetNextIncludesEntry for this account's root folder
    /// name, and each entry is resolved relative to root. Every entry, directories included, raises
    /// msgCount.
    /// </summary>
    private void backupMessageFolderByList(CMailAccount MailAccount,
                                           MailBackupWriter Dumper, string root, ref int msgCount, ref int errCount)
    {
      string lastFolder = Path.GetFileName(root);
      string currentFolder = string.Empty;
      StringDictionary flags = loadMessageFlags(root);
      string entry;
      while (null != (entry = GetNextIncludesEntry(lastFolder)))
      {
        ++msgCount;
        CheckBreak();
        try
        {
          string path = Path.Combine(root, entry);
          FileAttributes attr = File.GetAttributes(path);
          if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
          {
            continue;
          }

          string folder = Path.GetDirectoryName(entry);
          string messageName = Path.GetFileName(entry);
          // Flags are reloaded only when the entry's directory differs from the previous one.
          // Consecutive entries from the same folder therefore reuse one parsed _index.xml.
          if (currentFolder != folder)
          {
            currentFolder = folder;
            flags = loadMessageFlags(Path.Combine(root, currentFolder));
          }

          MailMessage m = new MailMessage(Path.GetFileNameWithoutExtension(messageName));
          m.BodyPath = getMessageBodyPath(MailAccount.UserNameWithoutDomain, folder, messageName);
          Dumper.SaveMailMessageBodyFromFile(m.BodyPath, path);
          m.SetFolderName(folder);
          if (flags.ContainsKey(messageName))
          {
            m.MailMessageFlagsFromString(flags[messageName]);
          }
          Dumper.DumpMessage(m);
        }
        catch (FileNotFoundException fnf)
        {
          // A vanished file is skipped and reported through SkipEntry, but it does not raise
          // errCount.
          MailLogger.Debug(String.Format("Message {0}/{1} is not found, skip it.", lastFolder, entry));
          MailLogger.Debug(fnf.ToString());
          SkipEntry(String.Format("{0}/{1}", lastFolder, entry));
        }
        catch (Exception e)
        {
          if (!CanCotinueWork(e))
            throw;
          LogReadMessageFailed(String.Format("{0}/{1}", MailAccount.UserName, entry),
             e.Message);
          MailLogger.Debug(e.ToString());

          SkipEntry(String.Format("{0}/{1}", lastFolder, entry));
          errCount++;
        }
      }
    }

    /// <summary>
    /// Copies every file in the account's Attachments folder. A missing folder means nothing to do.
    /// Per-file errors are logged but not added to any count.
    /// </summary>
    private void backupAutoresponderAttachments(CMailAccount MailAccount,
            MailBackupWriter Dumper)
    {
      string path = Path.Combine(getMailAccountFolder(MailAccount), "Attachments");
      if (!Directory.Exists(path))
      {
        return;
      }

      foreach (string attachmentName in Directory.GetFiles(path))
      {
        try
        {
          Dumper.SaveAutoresponderAttachmentFromFile(MailAccount, attachmentName);
        }
        catch (Exception e)
        {
          if (!CanCotinueWork(e))
            throw;
          LogReadAttachmentFailed(String.Format("{0}/{1}", MailAccount.UserName,
                                          Path.GetFileName(attachmentName)),
                                  e.Message);
          MailLogger.Debug(e.ToString());
        }
      }
    }

    /// <summary>
    /// Selective mode follows the include list. Otherwise each top-level folder is walked, except
    /// those that s_predifinedImapFoldersMapping maps to null. Autoresponder attachments are always
    /// saved after the messages, in both modes.
    /// </summary>
    protected override void DoBackupMessages(CMailAccount MailAccount, MailBackupWriter Dumper)
    {
      int msgCount = 0;
      int errCount = 0;
      string strMailAccountFolder = getMailAccountFolder(MailAccount);
      if (IsSelectiveMessageBackup())
      {
        backupMessageFolderByList(MailAccount, Dumper, strMailAccountFolder, ref msgCount, ref errCount);
      }
      else
      {
        foreach (string strFolderPath in Directory.GetDirectories(strMailAccountFolder))
        {
          string folderName = Path.GetFileName(strFolderPath);
          // The name is lower-cased only for the lookup. An unmapped folder keeps its original
          // case as the backup folder name.
          if (s_predifinedImapFoldersMapping.ContainsKey(folderName.ToLower()))
          {
            folderName = s_predifinedImapFoldersMapping[folderName.ToLower()];
          }

          if (folderName != null)
          {
            backupMessageFolder(MailAccount, Dumper, strFolderPath, folderName, ref msgCount, ref errCount);
          }
        }
      }

      LogMessageCount(msgCount, MailAccount);
      backupAutoresponderAttachments(MailAccount, Dumper);
    }
    /// <summary>
    /// Writes one restored message body into its folder under the account. Folder names use "/"
    /// separators and are checked by getMailAccountBoxFolder.
    /// </summary>
    protected override void DoRestoreMessage(CMailAccount mailAccount, MailMessage mailMessage,
                                             MailBackupReader mailBackupReader)
    {
      string boxFolder = getMailAccountBoxFolder(mailAccount, mailMessage.GetFolderName("/"));

      string path = null;
      if (mailMessage.HasUID)
      {
        // folder/123.12345.5.mai
        path = Path.Combine(boxFolder, mailMessage.GetValidFileNameUID()) + ".mai";
      }
      else
      {
        // folder/import1.mai
        path = Path.Combine(boxFolder, getMessageFileName());

        // Probes import1.mai, import2.mai and so on until a free name is found. For example, with
        // import1 and import2 present and the counter at 1, the file is import3.mai. The counter
        // stays at 3 until the next collision moves it.
        while (File.Exists(path))
        {
          m_messageCount++;

          path = Path.Combine(boxFolder, getMessageFileName());
        }

        // The generated name becomes the UID, so saveMessageFlags can later match it against the
        // ID in _index.xml.
        mailMessage.UID = Path.GetFileNameWithoutExtension(path);
      }

      mailBackupReader.SaveMailMessageBodyToFile(mailMessage, path);
    }

    /// <summary>
    /// Call this after all DoRestoreMessage calls for the account. flags must be keyed by message
    /// UID, the file name without .mai.
    /// </summary>
    public override void RegisterRestoredMessages(CMailAccount mailAccount, StringDictionary flags)
    {
      string accountFolderPath = getMailAccountFolder(mailAccount);
      MailLogger.Debug($"Removing mail account IMAP index files from {accountFolderPath}");
      try
      {
        // Old index files would not list the new message files. A failure here is only logged, and
        // the method continues with the index files that remain.
        FileUtils.DeleteAllFileEntiresFromTree(getMailAccountFolder(mailAccount), "_index.xml");
      }
      catch (Exception ex)
      {
        var debugMsg = $"Unable to remove some of mail account IMAP index files in {accountFolderPath}. "
          + "Migrated messages will be inaccessible via IMAP ";
        MailLogger.Debug(debugMsg, ex.ToString());
        MailLogger.Info(debugMsg, ex.Message);
      }

      // If CreateIMAPProvider yields null, only the index deletion above has effect.
      IMAP4MailSrvProvider provider =  (IMAP4MailSrvProvider)CreateIMAPProvider();
      if (provider != null)
      {
        List<string> folders = provider.GetFolders(mailAccount);
        foreach (string folder in folders)
        {
          // The provider marks folder hierarchy with this token, and replacing it with "/" matches
          // the separator that getMailAccountBoxFolder expects.
          string name = folder.Replace("<?FolderDelimiter?>", "/");
          // Selecting the folder through IMAP comes before saveMessageFlags, which reads that
          // folder's _index.xml and throws if the file is absent.
          provider.SelectFolder(mailAccount, name);
          accountFolderPath = getMailAccountBoxFolder(mailAccount, name);
          saveMessageFlags(accountFolderPath, flags);

          //_folder.xml files was likely written by IMAP server when listing folders and prevents us from restoring messages in folders being mapped by path.
          var fileName = Path.Combine(accountFolderPath, "_folder.xml");
          if (File.Exists(fileName))
          {
            File.Delete(fileName);
          }
        }
      }
    }

    /// <summary>
    /// Builds the name from the current counter without advancing it. DoRestoreMessage advances it
    /// on collisions.
    /// </summary>
    private string getMessageFileName()
    {
      return "import" + m_messageCount.ToString() + ".mai";
    }

    public override void CloseObjects()
    {
     }

    protected override bool GetMailboxAttributes(CMailAccount MailAccount,
                                         out string rootFolderName,
                                         out long size,
                                         out DateTime modificationTime)
    {
      string strMailAccountFolder = getMailAccountFolder(MailAccount);
      rootFolderName = Path.GetFileName(strMailAccountFolder);
      // Size is always reported as 0. Only existence and the folder's last write time are read.
      size = 0;
      bool theirResult = Directory.Exists(strMailAccountFolder);
      if (theirResult)
      {
        modificationTime = Directory.GetLastWriteTime(strMailAccountFolder);
      }
      else
      {
        // A missing folder returns false with a zero-tick DateTime.
        modificationTime = new DateTime(0);
      }
      return theirResult;
    }
    protected override void ListAccountMessages(CMailAccount MailAccount)
    {
      string strMailAccountFolder = getMailAccountFolder(MailAccount);
      string rootFolderName = Path.GetFileName(strMailAccountFolder);
      // Trimming this many characters leaves paths that start at the account folder's name. For
      // example, "D:\\PO\\dom\\MAILROOT\\bob\\Inbox\\1.mai" becomes "bob/Inbox/1.mai".
      int szPathTrim = strMailAccountFolder.Length - rootFolderName.Length;
      // Only directories are enumerated here. Files lying directly in the account folder, and the
      // top-level folder entries themselves, are not added to the listing.
      foreach (string strFolderPath in Directory.GetDirectories(strMailAccountFolder))
      {
        string folderName = Path.GetFileName(strFolderPath);
        if (s_predifinedImapFoldersMapping.ContainsKey(folderName.ToLower()))
        {
          folderName = s_predifinedImapFoldersMapping[folderName.ToLower()];
        }
        if (folderName != null)
        {
          try
          {
            ListFolder(strFolderPath, szPathTrim);
          }
          catch (Exception e)
          {
            if (!CanCotinueWork(e))
              throw;
            MailLogger.Debug("Unable to access file, it will be excluded from backup", e.Message);
          }
        }
      }
    }

    /// <summary>
    /// Рекурсивно обходит дерево каталогов и добавляет почтовые сообщения
    /// </summary>
    /// <param name="dirPath">Текущая директория для обработки</param>
    /// <param name="szPathTrim">Кол-во символов для обрезки вначале пути для получения ImapPath</param>
    private void ListFolder(string dirPath, int szPathTrim)
    {
      MailSrvProvider.CheckBreak();
      // Only the top level is enumerated, and the recursion below descends one directory at a
      // time.
      IEnumerable<string> entries = Directory.EnumerateFileSystemEntries(dirPath, "*", SearchOption.TopDirectoryOnly);

      foreach (string entry in entries)
      {
        try
        {
          FileInfo fileInfo = new FileInfo(entry);
          bool isDir = ((fileInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory);
          // The extension check ignores case, so ".MAI" also counts as a message.
          if (!isDir && string.Compare(Path.GetExtension(entry), ".mai", true) != 0)
          {
            continue;
          }
          string curFilePath = entry.Substring(szPathTrim).Replace('\\', '/');
          // Directories are listed with size 0 and are added before their own contents, so a
          // parent always precedes its children.
          AddMessageToListing(curFilePath, isDir ? MailItemType.MailItemFolder : MailItemType.MailItemMail,
                              isDir ? 0 : fileInfo.Length, fileInfo.LastWriteTime);
          if (isDir)
          {
            ListFolder(entry, szPathTrim);
          }
        }
        catch (Exception e)
        {
          // A failing entry is logged and left out of the listing, unless CanCotinueWork rejects
          // the error.
          if (!CanCotinueWork(e))
              throw;
          MailLogger.Debug("Unable to access file, it will be excluded from backup", e.Message);
        }
      }
    }
  }
}
