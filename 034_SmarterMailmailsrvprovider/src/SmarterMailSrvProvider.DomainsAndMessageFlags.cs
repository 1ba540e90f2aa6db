/*
 * Reads SmarterMail's domain list and message flags through reflection and dynamic calls into the
 * SmarterMail assemblies. loadDomainInfo resolves the DataManager type and tries
 * loadDomainInfoOldApi first, then falls back to loadDomainInfoNewApi; it logs the failures from
 * both attempts only after neither has produced a list. createMailBoxMng builds a mailbox manager
 * whose type name and directory depend on the SmarterMail major version. isFlagSet and flagSet
 * look up the property name for a CIMAP4MailMessageFlags value in m_smarterMailMessageFlags, then
 * read or write that member on a flags object, logging errors instead of throwing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Management;
using System.Reflection;
using Microsoft.Win32;
using MailMsgMigrMng;

namespace SmarterMailmailsrvprovider
{
    public sealed partial class SmarterMailSrvProvider : MailSrvProvider
    {
        #region MailSrvProvider API overrides

        #region Domain Methods

        /// <summary>
        /// Returns null only when GetDomainList yields null, which makes loadDomainInfo treat this
        /// attempt as failed; a null DomainsList instead returns an empty list, which
        /// loadDomainInfo accepts as the result.
        /// </summary>
        private List<SmDomainInfo> loadDomainInfoNewApi(Type DomainDs)
        {
            dynamic DomainsInfo = DomainDs.InvokeMember("GetDomainList",
                                                        BindingFlags.InvokeMethod, null, DomainDs, null);
            if (DomainsInfo != null)
            {
                List<SmDomainInfo> domainsData = new List<SmDomainInfo>();
                dynamic DomainsArray = DomainsInfo.DomainsList;
                if (DomainsArray != null)
                {
                    // A null entry is logged by its index and skipped, so the result can hold
                    // fewer items than DomainsArray.Count.
                    for (int i = 0; i < DomainsArray.Count; i++)
                    {
                        dynamic domainInfo = DomainsArray[i];
                        if (domainInfo != null)
                        {
                            // The name and directory members are bound at run time; if one is
                            // missing, the exception propagates to loadDomainInfo, where it is
                            // recorded.
                            SmDomainInfo domainInfoData = new SmDomainInfo(domainInfo.name, domainInfo.directory);
                            domainsData.Add(domainInfoData);
                        }
                        else
                        {
                            MailLogger.Debug(String.Format("Get Item[{0}] failed!", i));
                        }
                    }
                }
                else
                {
                    MailLogger.Debug("DomainsList is null. LoadDomainInfo Failed!");
                }
                return(domainsData);
            }

            MailLogger.Debug("GetDomainList is null. LoadDomainInfo Failed!");
            return null;
        }

        /// <summary>
        /// Never returns null: if DataManager cannot be resolved, or both loaders fail or return
        /// null, an empty list is returned.
        /// </summary>
        private List<SmDomainInfo> loadDomainInfo()
        {
            try
            {
                Type DomainDs = getSmarterMailType(m_smarterMailNamespace + ".DataManager");
                // Each attempt's exception is stored rather than logged at once, so a failure of
                // the older API stays silent when the newer one succeeds.
                MemberAccessException memberOldApiEx = null;
                MemberAccessException memberNewApiEx = null;
                Exception exOld = null;
                Exception exNew = null;

                try
                {
                    // A null result here is not final; control falls through to the newer API.
                    List<SmDomainInfo> domainsData = loadDomainInfoOldApi(DomainDs);
                    if (domainsData != null)
                    {
                        return domainsData;
                    }
                }
                catch (MemberAccessException ex)
                {
                    memberOldApiEx = ex; 
                }
                catch (Exception ex)
                {
                    exOld = ex;
                }

                try
                {
                    List<SmDomainInfo> domainsData = loadDomainInfoNewApi(DomainDs);
                    if (domainsData != null)
                    {
                        return domainsData;
                    }
                    
                }
                catch (MemberAccessException ex)
                {
                    memberNewApiEx = ex;
                }
                catch (Exception ex)
                {
                    exNew = ex;
                }
                
                // A MemberAccessException, such as a missing method or field, is logged as a
                // warning about API changes, while any other error is logged only at debug level.
                if (memberOldApiEx != null)
                {
                    MailLogger.Warning("SmarterMail API changes detected", memberOldApiEx.Message);
                }
                else if (exOld != null)
                {
                    MailLogger.Debug("SmarterMailProvider::GetDomainsData", exOld.Message);
                }

                if (memberNewApiEx != null)
                {
                    MailLogger.Warning("SmarterMail API changes detected", memberNewApiEx.Message);
                }
                else if (exNew != null)
                {
                    MailLogger.Debug("SmarterMailProvider::LoadDomainInfo", exNew.Message);
                }
            }
            catch (Exception ex)
            {
                MailLogger.Debug("SmarterMailProvider::LoadDomainInfo", ex.Message);
            }
            // Reached when neither loader produced a list or when an exception escaped the inner
            // handling.
            return new List<SmDomainInfo>();
        }

        #endregion Domain Methods

        #region private methods

        private object createMailBoxMng(CMailAccount mailAccount)
        {
            CheckProvider();
            // From major version 11, the class is looked up in the Mailboxes sub-namespace; for
            // example, version 10 uses the namespace plus ".MailboxManager".
            Type MailboxManagerType = getSmarterMailType((m_smarterMailVersion.Major < 11) ? 
                                      m_smarterMailNamespace + ".MailboxManager" :
                                      m_smarterMailNamespace + ".Mailboxes.MailboxManager");
            object mailBoxMng;
            string mailboxDir = getMailAccountDir(mailAccount);
            // From version 7, the mailbox directory is the Mail subfolder of the account
            // directory.
            if (m_smarterMailVersion.Major >= 7)
                mailboxDir = Path.Combine(mailboxDir, "Mail");

            // The SmarterMail type must have a constructor that accepts the user name and the
            // directory, in that order.
            mailBoxMng = Activator.CreateInstance(MailboxManagerType,
                    new object[] { mailAccount.UserName, mailboxDir});

            if (mailBoxMng == null)
                throw new MailSrvProviderAccounException(String.Format("Can not create MailboxManager for account {0}",
                                                               mailAccount.DisplayName));
            return mailBoxMng;
        }
        
        private bool isFlagSet(object imapFlags, CIMAP4MailMessageFlags flag)
        {
            // A flag with no mapped property name reads as false.
            if (!m_smarterMailMessageFlags.ContainsKey(flag))
            {
                MailLogger.Debug(String.Format("Unknown SmarterMail message flag '{0}'", flag));
                return false;
            }
            string flagPropertyName = m_smarterMailMessageFlags[flag];
            try
            {
                // GetField together with GetProperty lets the member be either a field or a
                // property; the result is cast to bool, so a member of another type throws, is
                // logged below, and yields false.
                return (bool)imapFlags.GetType().InvokeMember(flagPropertyName, BindingFlags.GetField | BindingFlags.GetProperty, null, imapFlags, null);
            }
            catch (MemberAccessException)
            {
                MailLogger.Warning(String.Format("SmarterMail API changes detected for type '{0}' when setting property '{1}'", imapFlags.GetType(), flagPropertyName));
            }
            catch (Exception ex)
            {
                MailLogger.HandleException(ex, false, true);
            }
            return false;
        }

        /// <summary>
        /// An unmapped flag or a failed write is logged and ignored, so callers get no signal that
        /// the value was not stored.
        /// </summary>
        private void flagSet(object imapFlags, CIMAP4MailMessageFlags flag, bool flagValue)
        {
            if (!m_smarterMailMessageFlags.ContainsKey(flag))
            {
                MailLogger.Debug(String.Format("Unknown SmarterMail message flag '{0}'", flag));
                return;
            }
            string flagPropertyName = m_smarterMailMessageFlags[flag];
            try
            {
                // Only SetProperty is requested, so unlike isFlagSet this does not reach a field
                // of that name.
                imapFlags.GetType().InvokeMember(flagPropertyName, BindingFlags.SetProperty, null, imapFlags, new object[] { flagValue});
            }
            catch (MemberAccessException ex)
            {
                MailLogger.Warning(String.Format("SmarterMail API changes detected for type '{0}' when setting property '{1}'", imapFlags.GetType(), flagPropertyName),
                                    ex.Message);
            }
            catch (Exception ex)
            {
                MailLogger.HandleException(ex, false, true);
            }
        }

        private string getMailMessageBody(dynamic msg)
        {
            string msgBody = string.Empty;
            // GetText fills the string through its ref parameter; if it leaves the string
            // unchanged, an empty string is returned.
            msg.GetText(ref msgBody);
            return msgBody;
        }

        #endregion private methods
    }
    #endregion MailSrvProvider API overrides
}
