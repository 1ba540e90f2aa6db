using System;
using PSA.mailmng;

namespace MailProviderProxy
{
    public partial class MailProviderProxy
    {
        /// <summary>
        /// Loads the providers of the mail server: the mail provider and its spam-filter provider.
        /// </summary>
        internal MailProviderProxy(MailProviderProxyDll dll)
        {
            m_pProvider = new mailmng.imailmngprovider();
            m_pSpamProvider = new ISpamFilterProvider();
        }

        ~MailProviderProxy()
        {
            Dispose(false);
        }

        private void ReleaseProviders()
        {
            m_pProvider = null;
            m_pSpamProvider = null;
        }

        /// <summary>
        /// The mail server's services (STRP_Mail is the one type there is).
        /// </summary>
        public virtual string[] serviceNames(ServiceType type)
        {
            return m_pProvider.serviceNames();
        }

        public bool hasFeature(MailProviderFeature feature)
        {
            return m_pProvider.hasFeature(feature.ToString());
        }

        /// <summary>
        /// The server-wide config file of the spam filter, or null when the server names none.
        /// </summary>
        public string getSpamFilterServerConfigurationPath()
        {
            return m_pSpamProvider.getServerConfigurationPath();
        }

        public void EnableSpamFilter(bool enable)
        {
            m_pSpamProvider.EnableSpamFilter(enable);
        }

        public void setSpamSubject(string subject)
        {
            m_pSpamProvider.setSpamSubject(subject);
        }

        public void updateSpamSettings()
        {
            m_pSpamProvider.updateSpamSettings();
        }

        /// <summary>
        /// Updates the spam filters of every mailbox.
        /// </summary>
        public void updateUserFilters()
        {
            m_pSpamProvider.updateUserFilters(null);
        }

        public void updateUserFilters(string mailname)
        {
            m_pSpamProvider.updateUserFilters(mailname);
        }
    }
}
