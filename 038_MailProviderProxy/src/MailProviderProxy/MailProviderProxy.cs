/*
 * Wraps mail and spam-filter providers behind IMailProvider, and releases them through
 * ReleaseProviders whether disposal is explicit or not. Two static tables hand out integer ids for
 * archive and restore nodes, reuse freed slots, and are shared by all proxy instances. Each proxy
 * is built around one lazily created MailProviderProxyDll singleton.
 */
using System;
using PSA.mailmng;
using System.Collections;
using System.Runtime.ExceptionServices;

namespace MailProviderProxy
{
    public partial class MailProviderProxy : IMailProvider, IDisposable
    {
        private mailmng.imailmngprovider m_pProvider;
        private ISpamFilterProvider m_pSpamProvider;

        private IntPtr m_hModule;
        private IntPtr m_hSpamModule;

        private void AutoDispose()
        {
            ReleaseProviders();
        }

        #region IMailProvider interface methods

        public virtual string[] serviceNames()
        {
            // The parameterless overload reports only mail services, by passing
            // ServiceType.STRP_Mail to the overload that takes a type.
            return serviceNames(ServiceType.STRP_Mail);
        }

        #endregion

        /// <summary>
        /// An id is an index into this list, and a freed id holds null until it is reused. So
        /// getArchiveNode on a freed id returns null, and an id past the end throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static System.Collections.ArrayList m_archiveNodes = new System.Collections.ArrayList();
        private static System.Collections.ArrayList m_restoreNodes = new System.Collections.ArrayList();        

        public static IArchiveNode getArchiveNode(int id)
        {
            return (IArchiveNode)m_archiveNodes[id];
        }

        public static int newArchiveNode(int id, string name)
        {
            // The node at id creates a child named name, and the child is registered and its new
            // id returned.
            return addArchiveNode(((IArchiveNode)m_archiveNodes[id]).createNode(name));
        }

        public static int addArchiveNode(IArchiveNode node)
        {
            if (m_archiveNodes.Count == 0)
                return m_archiveNodes.Add(node);

            // Finds the lowest null slot to reuse. For [A, null, C], adding D stores it at 1 and
            // returns 1, while for [A, B] it appends and returns 2.
            int i = 0;
            for (i = 0; i < m_archiveNodes.Count; i++)
            {
                if (m_archiveNodes[i] == null)
                    break;
            }

            if (i < m_archiveNodes.Count)
                m_archiveNodes[i] = node;
            else
                i = m_archiveNodes.Add(node);

            return i;
        }

        public static void freeArchiveNode(int id)
        {
            m_archiveNodes[id] = null;
        }

        public static IRestoreNode getRestoreNode(int id)
        {
            return (IRestoreNode)m_restoreNodes[id];
        }

        /// <summary>
        /// Uses the same slot-reuse scheme as addArchiveNode, over the separate restore table.
        /// </summary>
        public static int addRestoreNode(IRestoreNode node)
        {
            if (m_restoreNodes.Count == 0)
                return m_restoreNodes.Add(node);

            int i = 0;
            for (i = 0; i < m_restoreNodes.Count; i++)
            {
                if (m_restoreNodes[i] == null)
                    break;
            }

            if (i < m_restoreNodes.Count)
                m_restoreNodes[i] = node;
            else
                i = m_restoreNodes.Add(node);

            return i;
        }

        public static void freeRestoreNode(int id)
        {
            m_restoreNodes[id] = null;
        }

        public static MailProviderProxy getMailProvider()
        {
            return new MailProviderProxy(MailProviderProxyDll.getInstance());
        }

        public static string SpamFilterSiteConfigsFile()
        {
            MailProviderProxy pMailProvider = new MailProviderProxy(MailProviderProxyDll.getInstance());
            String path = pMailProvider.getSpamFilterServerConfigurationPath();

            // A null configuration path is turned into an empty string, so callers never get null.
            if (path == null)
                return "";
            else
                return path;
        }

        #region IDisposable Members

        [HandleProcessCorruptedStateExceptions]        
        protected virtual void Dispose(bool bDisposing)
        {            
            // Both branches release the providers, so the same cleanup runs for a disposing call
            // and any other call.
            if (bDisposing)
            {
                ReleaseProviders();
            }
            else
            {
                ReleaseProviders();
            }
        }

        public void Dispose()
        {            
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this object reachable until Dispose has finished.
            GC.KeepAlive(this);
        }               
        #endregion
    }

    /// <summary>
    /// Provides the singleton object handed to each mail provider proxy.
    /// </summary>
    class MailProviderProxyDll : IDisposable
    {
        static private MailProviderProxyDll m_pDll = null;               

        private MailProviderProxyDll()
        {            
        }

        private void AutoDispose()
        {            
        }

        static public MailProviderProxyDll getInstance()
        {
            // Created on the first call and returned unchanged afterwards.
            if (m_pDll == null)
                m_pDll = new MailProviderProxyDll();

            return m_pDll;
        }

        protected virtual void Dispose(bool bDisposing)
        {            
            if (bDisposing)
            {
                AutoDispose();                
            }
        }

        public void Dispose()
        {            
            Dispose(true);
            GC.SuppressFinalize(this);
        }        
    }    
}
