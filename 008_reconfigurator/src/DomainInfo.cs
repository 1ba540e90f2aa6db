/*
 * Immutable record of a domain's name, public name, domain id and row id, filled only by its
 * constructors; the two-argument form reuses the name as the public name and leaves the domain id
 * empty.
 */
using System;

namespace reconfigurator
{
    public class DomainInfo
    {
        public DomainInfo(String name, string id)
            : this(name, name, "", id) { }

        public DomainInfo(String name, string publicName, string domainId, string id)
        {
            m_name = name;
            m_publicName = publicName;

            m_domainId = domainId;
            m_id = id;
        }

        public String Name
        {
            get { return m_name; }
        }

        public String PublicName
        {
            get { return m_publicName; }
        }

        public String DomainId
        {
            get { return m_domainId; }
        }

        public string Id
        {
            get { return m_id; }
        }

        protected string m_name;
        protected string m_publicName;
        protected string m_domainId;
        protected string m_id;
    }
}
