/*
 * Represents one mail account as a user name, a password and an optional domain; when no domain is
 * set, it is taken from the part of the user name after '@'. An optional stored domain, read only
 * from XML, replaces the real domain in dump paths and in Account entries. The static
 * Read/WriteMailAccount pair converts an account to and from an Account element. Equals,
 * GetHashCode and CompareTo give the case-insensitive identity and order that account lists use
 * for duplicates and sorting.
 */
using System;
using System.Xml;


namespace MailMsgMigrMng
{
    public class CMailAccount : IComparable
    {
        string m_userName;
        string m_userPassword;
        /// <summary>
        /// May be null or empty, in which case DomainName derives the domain from m_userName.
        /// </summary>
        string m_domain;
        /// <summary>
        /// Set only by ReadMailAccount, and only from a non-empty StoredDomain attribute.
        /// </summary>
        string m_StoredDomainName = null;

        public const string Node_Account = "Account";
        public const string Node_Accounts = "Accounts";
        public const string Attribute_Account_Name = "Name";
        public const string Attribute_Account_Pwd = "Pwd";
        public const string Attribute_Domain = "Domain";
        public const string Attribute_StoredDomain = "StoredDomain";

        public static bool IsMailAccountNode(XmlReader XmlReader)
        {
            if (XmlReader == null)
                throw new System.ArgumentNullException("XmlReader");
            return XmlReader.NodeType == XmlNodeType.Element &&
                   XmlReader.Name == Node_Account;

        }



        public static CMailAccount ReadMailAccount(XmlReader XmlReader)
        {
            if (IsMailAccountNode(XmlReader))
            {
                // A missing Name or Pwd attribute gives null, so the constructor throws
                // ArgumentNullException; a missing Domain attribute is allowed.
                CMailAccount result = new CMailAccount(
                    XmlReader.GetAttribute(Attribute_Account_Name),
                    XmlReader.GetAttribute(Attribute_Account_Pwd),
                    XmlReader.GetAttribute(Attribute_Domain));
                string StoredDomainName = XmlReader.GetAttribute(Attribute_StoredDomain);
                if (!string.IsNullOrEmpty(StoredDomainName))
                    result.m_StoredDomainName = StoredDomainName;
                return result;
            }
            return null;
        }

        public static void WriteMailAccount(CMailAccount mailAccount, XmlWriter xmlWriter, bool EndElement)
        {
            WriteMailAccount(mailAccount, xmlWriter, EndElement, false, false);
        }

        /// <summary>
        /// With EndElement false the Account element is left open for child elements, and the
        /// caller must close it. Example with domain "a.com" and stored domain "b.com":
        /// useStorageName writes only Domain="b.com"; otherwise it writes StoredDomain="b.com" and
        /// Domain="a.com".
        /// </summary>
        public static void WriteMailAccount(CMailAccount mailAccount, XmlWriter xmlWriter, bool EndElement, bool useStorageName, bool hidePassword)
        {
            if (mailAccount == null)
                throw new System.ArgumentNullException("mailAccount");
            if (xmlWriter == null)
                throw new System.ArgumentNullException("xmlWriter");
            xmlWriter.WriteStartElement(Node_Account);
            xmlWriter.WriteAttributeString(Attribute_Account_Name, mailAccount.UserName);
            // A hidden password is written as an empty attribute rather than left out, so reading
            // it back still gives a non-null password.
            string pwd= (hidePassword ? "" : mailAccount.UserPassword);
            xmlWriter.WriteAttributeString(Attribute_Account_Pwd, pwd);
            bool isStored = false;
            if (!String.IsNullOrEmpty(mailAccount.m_StoredDomainName))
            {
                if (useStorageName)
                {
                    xmlWriter.WriteAttributeString(Attribute_Domain, mailAccount.m_StoredDomainName);
                    isStored = true;
                }
                else
                {
                    xmlWriter.WriteAttributeString(Attribute_StoredDomain, mailAccount.m_StoredDomainName);
                }
            }
            // The Domain attribute comes from the raw field, so a domain that exists only inside
            // the user name is not written separately.
            if (!isStored && !String.IsNullOrEmpty(mailAccount.m_domain))
                xmlWriter.WriteAttributeString(Attribute_Domain,  mailAccount.m_domain);

            if (EndElement)
                xmlWriter.WriteEndElement();
        }

        public CMailAccount(string UserName, string UserPassword, string Domain)
        {
            if (UserName == null)
                throw new System.ArgumentNullException("UserName");
            if (UserPassword == null)
                throw new System.ArgumentNullException("UserPassword");
            m_userName = UserName;
            m_userPassword = UserPassword;
            m_domain = Domain;
        }

        public static string CheckEmail(string address)
        {
            if (address == null)
                return null;
            int i = address.IndexOf('<');
            if (i >= 0)
            {
                int j = address.IndexOf('>', i);
                if (j > i)
                {
                    address = address.Substring(i + 1, j - i - 1);
                }
            }
            i = address.IndexOf(';');
            if (i >= 0)
            {
                address = address.Substring(0, i);
            }
            address = address.Trim();
            return address;
        }

        public string UserName
        {
            set { m_userName = value; }
            get { return m_userName; }
        }

        public string UserPassword
        {
            set { m_userPassword = value; }
            get { return m_userPassword; }
        }

        public string DisplayName
        {
            get { return UserNameWithDomain; }
        }

        public string StoredDomainName
        {
            get
            {
                if (m_StoredDomainName != null && m_StoredDomainName != string.Empty)
                {
                    return (m_StoredDomainName);
                }
                return DomainName;
            }
        }

        public static void SplitMailAccount(string uName, out string UserName, out string DomainName)
        {
            int atPos = uName.IndexOf("@");
            if (atPos < 0)
            {
                DomainName = string.Empty;
                UserName = uName;
                return;
            }
            DomainName = uName.Substring(atPos + 1, uName.Length - atPos - 1);
            UserName = uName.Substring(0, atPos);
        }

        private void splitMailAccount(out string UserName, out string DomainName)
        {
            SplitMailAccount(m_userName, out UserName, out DomainName);
        }

        public string DomainName
        {
            set
            {
                string OldName = DomainName.ToLower();
                if (m_domain != null && m_domain != string.Empty)
                {
                    m_domain = value;
                }

                string mname, dname;
                splitMailAccount(out mname, out dname);
                // The user name is rewritten only when its own domain part matched the old domain,
                // ignoring case.
                if (dname != string.Empty && dname.ToLower() == OldName)
                {
                    m_userName = mname + "@" + value;
                }
                if (DomainName.ToLower() != value.ToLower())
                {
                    m_domain = value;
                }
            }
            get
            {
                if (m_domain != null && m_domain != string.Empty)
                {
                    return (m_domain);
                }
                string mname, dname;
                splitMailAccount(out mname, out dname);
                return dname;
            }
        }
        public string UserNameWithoutDomain
        {
            get
            {
                string mname, dname;
                splitMailAccount(out mname, out dname);
                return mname;
            }
        }
        public string UserNameWithDomain
        {
            get
            {
                // The domain is added only when the user name has no '@' and a domain is known.
                if (UserName.IndexOf('@') < 0 && DomainName != string.Empty)
                {
                    return UserName + "@" + DomainName;
                }
                return UserName;
            }
        }

        public string StoredUserNameWithDomain
        {
            get { return string.IsNullOrEmpty(m_StoredDomainName) ? UserNameWithDomain : UserNameWithoutDomain + "@" + m_StoredDomainName; }
        }

        /// <summary>
        /// Compares the raw domain fields, not DomainName. When both are set they are compared
        /// ignoring case; otherwise both must be null. The user names are then compared ignoring
        /// case.
        /// </summary>
        public override bool Equals(object obj)
        {
            CMailAccount ma = obj as CMailAccount;
            if (ma != null)
            {
                if (this.m_domain != null && ma.m_domain != null)
                {
                    if (this.m_domain.ToLower() != ma.m_domain.ToLower())
                        return (false);
                }
                else
                {
                    if(this.m_domain != ma.m_domain)
                        return (false);
                }
                return ma.UserName.ToLower() == this.UserName.ToLower();
            }
            return false;
        }

        public override int GetHashCode()
        {
            return UserNameWithDomain.ToLower().GetHashCode();
        }



        #region IComparable Members

        /// <summary>
        /// Orders by DomainName, then by UserName, both ignoring case. A null argument sorts first,
        /// and an argument that is not a CMailAccount throws InvalidCastException.
        /// </summary>
        public int CompareTo(object other)
        {
            if (other == null)
                return 1;
            int result = this.DomainName.ToLower().CompareTo(((CMailAccount)other).DomainName.ToLower());
            if (result == 0)
                result = this.UserName.ToLower().CompareTo(((CMailAccount)other).UserName.ToLower());
            return result;
        }

        #endregion
    }
}
