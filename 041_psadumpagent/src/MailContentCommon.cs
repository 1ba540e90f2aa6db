using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using welratix.idna;

namespace psadumpagent
{
	/// <summary>
	/// A mailbox whose content is backed up or restored; two are the same when their user and
	/// domain names are, in any case.
	/// </summary>
	public class MailName
	{
		public MailName(string domainName, string userName, string password)
		{
			DomainName = domainName;
			UserName = userName;
			Password = password;
		}

		public string DomainName { get; private set; }

		public string UserName { get; private set; }

		public string Password { get; private set; }

		public override bool Equals(object obj)
		{
			MailName other = obj as MailName;
			return other != null && string.Equals(other.DomainName, DomainName, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(other.UserName, UserName, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return ToString().ToLowerInvariant().GetHashCode();
		}

		public override string ToString()
		{
			return UserName + "@" + DomainName;
		}
	}

	/// <summary>
	/// The mailboxes that the panel's mail backup and restore programs take, as the accounts XML
	/// they read: &lt;Accounts&gt;&lt;Domain ...&gt;&lt;Account Name="user" Pwd="password"/&gt;...
	/// &lt;/Domain&gt;...&lt;/Accounts&gt;, the Domain element's attributes by the derived class.
	/// </summary>
	public abstract class MailContentCommon
	{
		protected readonly CommonEnv m_env;
		protected readonly List<MailName> m_mailNames = new List<MailName>();
		private readonly string m_logDir;

		protected MailContentCommon(string logDir, CommonEnv env)
		{
			m_logDir = logDir;
			m_env = env;
		}

		/// <summary>
		/// Where the mail programs write their logs.
		/// </summary>
		public string LogDir
		{
			get { return m_logDir; }
		}

		protected abstract void WriteDomainElementAttributes(string domainName, XmlWriter writer);

		/// <summary>
		/// The name of the domain on this server: its ASCII (IDN) form.
		/// </summary>
		protected string GetRealDomainName(string domainName)
		{
			return Idn.ToAscii(domainName);
		}

		/// <summary>
		/// The accounts XML; domains in the order their first mailbox was added.
		/// </summary>
		protected string GetAccountsStr()
		{
			List<string> domains = new List<string>();
			foreach (MailName mailName in m_mailNames)
				if (!domains.Contains(mailName.DomainName))
					domains.Add(mailName.DomainName);

			StringWriter result = new StringWriter();
			using (XmlWriter writer = XmlWriter.Create(result, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				writer.WriteStartElement("Accounts");
				foreach (string domain in domains)
				{
					writer.WriteStartElement("Domain");
					WriteDomainElementAttributes(domain, writer);
					foreach (MailName mailName in m_mailNames)
						if (mailName.DomainName == domain)
						{
							writer.WriteStartElement("Account");
							writer.WriteAttributeString("Name", mailName.UserName);
							writer.WriteAttributeString("Pwd", mailName.Password);
							writer.WriteEndElement();
						}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			return result.ToString();
		}

		public virtual void Clean()
		{
			m_mailNames.Clear();
		}
	}
}
