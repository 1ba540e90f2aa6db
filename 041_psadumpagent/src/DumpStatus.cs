using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ixvarel.Logger;

namespace psadumpagent
{
	/// <summary>
	/// The errors, warnings and infos registered while one object was dumped.
	/// </summary>
	public class DumpStatusErrors
	{
		/// <summary>
		/// Ordered from best to worst.
		/// </summary>
		public enum StatusCode
		{
			Success,
			Warning,
			Error
		}

		public string objectName;
		public string objectType;
		public List<Exception> errors = new List<Exception>();
		public List<Exception> warnings = new List<Exception>();
		public List<Exception> infos = new List<Exception>();

		public DumpStatusErrors(string objectType, string objectName)
		{
			this.objectType = objectType;
			this.objectName = objectName;
		}

		public bool hasEvents
		{
			get { return errors.Count + warnings.Count + infos.Count > 0; }
		}

		public StatusCode Status
		{
			get { return errors.Count > 0 ? StatusCode.Error : warnings.Count > 0 ? StatusCode.Warning : StatusCode.Success; }
		}

		public static StatusCode GetMaxStatus(IList<DumpStatusErrors> statuses)
		{
			StatusCode max = StatusCode.Success;
			foreach (DumpStatusErrors status in statuses)
				if (status.Status > max)
					max = status.Status;
			return max;
		}
	}

	/// <summary>
	/// Progress of a dump (dump-status.xml in the session folder) and the messages registered
	/// through Logger, by object: each account and domain begun opens a logging session, and its
	/// end takes the session's messages as that object's. Messages outside any object belong to
	/// the server.
	/// </summary>
	public class DumpStatus
	{
		private static readonly List<DumpStatusErrors> s_registered = new List<DumpStatusErrors>();
		private static readonly DumpStatusErrors s_server = new DumpStatusErrors("server", string.Empty);

		private readonly int m_totalAccounts;
		private readonly int m_totalDomains;
		private int m_doneAccounts;
		private int m_doneDomains;
		private readonly Stack<DumpStatusErrors> m_current = new Stack<DumpStatusErrors>();

		public static bool LocalDumpCreated { get; set; }
		public static bool ExportDumpCreated { get; set; }

		/// <summary>
		/// A dump begins: what an earlier one in this process left is forgotten.
		/// </summary>
		public DumpStatus(int totalAccounts, int totalDomains)
		{
			m_totalAccounts = totalAccounts;
			m_totalDomains = totalDomains;
			LocalDumpCreated = ExportDumpCreated = false;
			lock (s_registered)
			{
				s_registered.Clear();
				s_server.errors.Clear();
				s_server.warnings.Clear();
				s_server.infos.Clear();
			}
		}

		public void BeginAccount(string name)
		{
			begin("account", name);
		}

		public void EndAccount()
		{
			end();
			m_doneAccounts++;
		}

		public void BeginDomain(string name)
		{
			begin("domain", name);
		}

		public void EndDomain()
		{
			end();
			m_doneDomains++;
		}

		private void begin(string type, string name)
		{
			Logger.OpenSession();
			m_current.Push(new DumpStatusErrors(type, name));
		}

		private void end()
		{
			if (m_current.Count == 0)
				return;
			DumpStatusErrors status = m_current.Pop();
			collect(status);
			Logger.CloseSession();
			lock (s_registered)
				s_registered.Add(status);
		}

		/// <summary>
		/// Moves the messages registered in the current logging session to status.
		/// </summary>
		private static void collect(DumpStatusErrors status)
		{
			ixvarel.Logger.ErrorEventHandler handler = (userData, args) =>
			{
				((List<Exception>)userData).Add(args.Error);
				args.Canceled = true;
			};
			Logger.OnError += handler;
			Logger.OnWarning += handler;
			Logger.OnInfo += handler;
			try
			{
				Logger.ProcessRegisteredErrors(status.errors);
				Logger.ProcessRegisteredWarnings(status.warnings);
				Logger.ProcessRegisteredInfos(status.infos);
			}
			finally
			{
				Logger.OnError -= handler;
				Logger.OnWarning -= handler;
				Logger.OnInfo -= handler;
			}
			Logger.ResetRegistredErrors();
			Logger.ResetRegistredWarnings();
			Logger.ResetRegistredInfos();
		}

		/// <summary>
		/// The messages of every object ended so far, and then those of the server (all that
		/// were registered outside an object).
		/// </summary>
		public static IList<DumpStatusErrors> GetRegistredErrors()
		{
			lock (s_registered)
			{
				collect(s_server);
				List<DumpStatusErrors> result = new List<DumpStatusErrors>(s_registered);
				result.Add(s_server);
				return result;
			}
		}

		public void Save(Stream stream)
		{
			using (XmlWriter xml = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
			{
				xml.WriteStartElement("dump-status");
				xml.WriteAttributeString("total-accounts", m_totalAccounts.ToString());
				xml.WriteAttributeString("completed-accounts", m_doneAccounts.ToString());
				xml.WriteAttributeString("total-domains", m_totalDomains.ToString());
				xml.WriteAttributeString("completed-domains", m_doneDomains.ToString());
				foreach (DumpStatusErrors current in m_current.ToArray())
				{
					xml.WriteStartElement("current");
					xml.WriteAttributeString("type", current.objectType);
					xml.WriteAttributeString("name", current.objectName);
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
		}

		public void Print()
		{
			Console.WriteLine("Accounts {0}/{1}, domains {2}/{3}", m_doneAccounts, m_totalAccounts, m_doneDomains, m_totalDomains);
		}
	}
}
