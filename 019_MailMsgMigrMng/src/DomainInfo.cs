/*
 * Groups the accounts of one domain. AddAccount skips accounts that CMailAccount.Equals finds
 * equal, and the indexer works only after a first account has been added.
 */
using System;
using System.Collections;


namespace MailMsgMigrMng
{

    public class DomainInfo
    {
        private string m_domain;
        ArrayList m_accounts = null;

        public DomainInfo(string DomainName)
        {
            m_domain = DomainName;
        }

        public void AddAccount(CMailAccount MailAccount)
        {
            if (m_accounts == null)
                m_accounts = new ArrayList();
            if (m_accounts.IndexOf(MailAccount) < 0)
                m_accounts.Add(MailAccount);
        }

        public string DomainName { get { return m_domain; } }
        public int Count { get { return m_accounts == null ? 0 : m_accounts.Count; } }
        public CMailAccount this[int Index] { get { return (CMailAccount)m_accounts[Index]; } }
    }
}
