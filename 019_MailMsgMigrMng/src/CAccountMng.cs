/*
 * Keeps an in-memory list of mail accounts with no duplicates, and moves it to and from XML.
 * Accounts come in through Add or LoadFrom and go out through SaveToXml or SaveToString as one
 * Accounts element. Duplicate checks use CMailAccount.Equals and sorting uses
 * CMailAccount.CompareTo, so both follow that class's case-insensitive rules. GetDomainList groups
 * the current list by domain for reporting.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;


namespace MailMsgMigrMng
{

    public class CAccountMng
    {
        /// <summary>
        /// Created lazily on the first Add and dropped again by Clear, so a null list simply means
        /// no accounts.
        /// </summary>
        ArrayList m_list;

        public CAccountMng() { }

        /// <returns>Количество почтовых ящиков в списке</returns>
        public int Count { get { return m_list == null ? 0 : m_list.Count; } }

        public CMailAccount this[int Index] { get { return (CMailAccount)m_list[Index]; } }

        /// <summary>
        /// Добавляет в список почтовых ящиков новый почтовый ящик
        /// </summary>
        /// <param name="MailAccount">Почтовый ящик</param>
        public void Add(CMailAccount MailAccount)
        {
            if (MailAccount == null)
                throw new System.ArgumentNullException(" MailAccount");
            if (m_list == null)
                m_list = new ArrayList();
            // IndexOf uses CMailAccount.Equals, so an account whose domain and user name match an
            // existing one, ignoring case, is silently skipped.
            if (m_list.IndexOf(MailAccount) < 0)
                m_list.Add(MailAccount);
        }

        public CMailAccount Add(string UserName, string UserPassword, string Domain)
        {
            // The new instance is returned even when an equal account is already listed and it was
            // therefore not added.
            CMailAccount result = new CMailAccount(UserName, UserPassword, Domain);
            Add(result);
            return result;
        }

        public void Remove(CMailAccount MailAccount)
        {
            if (m_list != null)
                m_list.Remove(MailAccount);
        }

        public void Clear()
        {
            m_list = null;
        }

        public void LoadFrom(string XmlCommand)
        {
            if (XmlCommand == null)
                throw new System.ArgumentNullException("XmlCommand");
            StringReader sr = new StringReader(XmlCommand);
            XmlTextReader reader = new XmlTextReader(sr);
            // A null resolver keeps the reader from fetching any external resource that the XML
            // refers to.
            reader.XmlResolver = null;
            LoadFrom(reader);
        }

        public void LoadFrom(XmlTextReader reader)
        {
            if (reader == null)
                throw new System.ArgumentNullException("reader");            
            // Existing entries are kept, and each Account element found anywhere in the stream is
            // appended unless an equal account is already present.
            while (reader.Read())
            {
                if(CMailAccount.IsMailAccountNode(reader))
                    Add(CMailAccount.ReadMailAccount(reader));

            }
        }

        public void SaveToXml(XmlWriter writer)
        {
            if (writer == null)
                throw new System.ArgumentNullException("writer");
            writer.WriteStartElement(CMailAccount.Node_Accounts);
            for (int i = 0; i < Count; i++)
                CMailAccount.WriteMailAccount(this[i], writer, true);
            writer.WriteEndElement();
        }

        public String SaveToString()
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            SaveToXml(writer);
            writer.Flush();
            writer.Close();
            return sw.ToString();
        }

        /// <summary>
        /// Сортирует(упорядочивает) почтовые ящики в списке. 
        /// Сортировка выполняется по доменному имени по возрастанию, а затем по имени по возрастанию
        /// </summary>
        public void Sort()
        {
            if (m_list != null)
                m_list.Sort();
        }

        public DomainInfo[] GetDomainList()
        {
            // Keys are lower-cased domain names, so "Ex.com" and "ex.com" share one DomainInfo,
            // which keeps the spelling seen first; the array's order follows the hashtable, not
            // the list.
            Hashtable domainList = new Hashtable();
            for (int i = 0; i < Count; i++)
            {
                string domainName = this[i].DomainName;
                DomainInfo domain = null;
                if (!domainList.ContainsKey(domainName.ToLower()))
                {
                    domain = new DomainInfo(domainName);
                    domainList.Add(domainName.ToLower(), domain);
                }
                else
                {
                    domain = (DomainInfo)domainList[domainName.ToLower()];
                }
                domain.AddAccount(this[i]);
            }
            DomainInfo[] result = new DomainInfo[domainList.Count];
            domainList.Values.CopyTo(result, 0);
            return result;
        }

        public int WriteDomainInfo(XmlWriter writer)
        {
            if (writer == null)
                throw new System.ArgumentNullException("writer");
            DomainInfo[] domainList = GetDomainList();
            for (int i = 0; i < domainList.Length; i++)
            {
                // Writes sibling domain elements with no enclosing element, so the caller must
                // already have an element open.
                writer.WriteStartElement("domain");
                writer.WriteAttributeString("name", domainList[i].DomainName);
                writer.WriteAttributeString("count", domainList[i].Count.ToString());
                writer.WriteEndElement();
            }
            return domainList.Length;
        }
        /// <summary>
        /// Удаляет из списка повторяющиеся почтовые ящики
        /// </summary>
        public void KillDuplicates()
        {
            // j advances only when no match is found, because a removal shifts the following
            // entries down into position j.
            for (int i = 0; i < Count; i++)
                for (int j = i + 1; j < Count; )
                {
                    if (this[j].Equals(this[i]))
                    {
                        this.Remove(this[j]);
                    }
                    else
                        j++;
                }
        }

        public CMailAccount Find(string UserName, string DomainName)
        {
            if (UserName == null)
                throw new System.ArgumentNullException("UserName");
            // With no domain given, the part of UserName after the first '@' is used; if there is
            // none, DomainName stays null and no account can match.
            if (DomainName == null)
            {
                string mailbox, domain;
                CMailAccount.SplitMailAccount(UserName, out mailbox, out domain);
                if (domain != null && domain != string.Empty)
                {
                    DomainName = domain;
                }
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].UserName.ToLower() == UserName.ToLower() &&
                    DomainName != null && this[i].DomainName.ToLower() == DomainName.ToLower())
                {
                    return this[i];
                }
            }
            return null;
        }
    }
}
