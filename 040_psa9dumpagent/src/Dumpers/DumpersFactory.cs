/*
 * Hands out one lazily created instance of each dumper per agent. Each property builds its dumper
 * on first access with the stored agent and returns that same object afterwards. MailDumper is the
 * exception and is built fresh per call, because it is bound to one Site. Creation cost therefore
 * moves to first use; for example, the first PasswordDumper access loads every account password.
 */
using psadumpschema;
using psadumpagent;

namespace psa9dumpagent.Dumpers
{
	internal sealed class DumpersFactory
	{
		/// <summary>
		/// Passed to every dumper this factory creates, so all of them share one DumpEnv and Db.
		/// </summary>
		private readonly Psa9DumpAgent m_dumpAgent;

		private LogRotationDumper m_logRotationDumper;
		private TemplateDumper m_templateDumper;
		private CustomButtonDumper m_customButtonDumper;
		private PasswordDumper m_passwordDumper;
		private SpamassassinDumper m_spamassassinDumper;
		private DatabaseDumper m_databaseDumper;
		private HotlinkProtectionDumper m_hotlinkProtectionDumper;
		private PerformanceDumper m_performanceDumper;
		private OverusePolicyDumper m_overusePolicyDumper;
		private ClientDumper m_clientDumper;
		private DnsDumper m_dnsDumper;
		private PlanItemsDumper m_planItemsDumper;
		private ApsPackagesDumper m_apsPackagesDumper;
		private SubscriptionDumper m_subscriptionDumper;
		private ServerSettingsDumper m_serverSettingsDumper;
		private VirusFilterDumper m_virusFilterDumper;

		/// <summary>
		/// The agent is stored without a check; a null value surfaces only when a dumper is first
		/// created, through the Dumper constructor's ArgumentNullException.
		/// </summary>
		public DumpersFactory(Psa9DumpAgent dumpAgent)
		{
			m_dumpAgent = dumpAgent;
		}

		public LogRotationDumper LogRotationDumper
		{
			get { return m_logRotationDumper ?? (m_logRotationDumper = new LogRotationDumper(m_dumpAgent)); }
		}

		public TemplateDumper TemplateDumper
		{
			get { return m_templateDumper ?? (m_templateDumper = new TemplateDumper(m_dumpAgent)); }
		}

		public CustomButtonDumper CustomButtonDumper
		{
			get { return m_customButtonDumper ?? (m_customButtonDumper = new CustomButtonDumper(m_dumpAgent)); }
		}

		/// <summary>
		/// Not cached: each call returns a new MailDumper holding the given domain and its own
		/// attachment map.
		/// </summary>
		public MailDumper CreateMailDumper(Site domain)
		{
			return new MailDumper(m_dumpAgent, domain);
		}

		public DatabaseDumper DatabaseDumper
		{
			get { return m_databaseDumper ?? (m_databaseDumper = new DatabaseDumper(m_dumpAgent)); }
		}

		public PasswordDumper PasswordDumper
		{
			// The first access runs PasswordDumper's constructor, which reads the whole accounts
			// table into its cache.
			get { return m_passwordDumper ?? (m_passwordDumper = new PasswordDumper(m_dumpAgent)); }
		}

		public HotlinkProtectionDumper HotlinkProtectionDumper
		{
			get { return m_hotlinkProtectionDumper ?? (m_hotlinkProtectionDumper = new HotlinkProtectionDumper(m_dumpAgent)); }
		}

		public SpamassassinDumper SpamassassinDumper
		{
			get { return m_spamassassinDumper ?? (m_spamassassinDumper = new SpamassassinDumper(m_dumpAgent)); }
		}

		public PerformanceDumper PerformanceDumper
		{
			get { return m_performanceDumper ?? (m_performanceDumper = new PerformanceDumper(m_dumpAgent)); }
		}

		public OverusePolicyDumper OverusePolicyDumper
		{
			get { return m_overusePolicyDumper ?? (m_overusePolicyDumper = new OverusePolicyDumper(m_dumpAgent)); }
		}

		public ClientDumper ClientDumper
		{
			get { return m_clientDumper ?? (m_clientDumper = new ClientDumper(m_dumpAgent)); }
		}

		public DnsDumper DnsDumper
		{
			get { return m_dnsDumper ?? (m_dnsDumper = new DnsDumper(m_dumpAgent)); }
		}

		public PlanItemsDumper PlanItemsDumper
		{
			get { return m_planItemsDumper ?? (m_planItemsDumper = new PlanItemsDumper(m_dumpAgent)); }
		}

		public SubscriptionDumper SubscriptionDumper
		{
			get { return m_subscriptionDumper ?? (m_subscriptionDumper = new SubscriptionDumper(m_dumpAgent));}
		}

		/// <summary>
		/// server and admin are used only by the call that creates the instance; later calls return
		/// the cached dumper and ignore their arguments.
		/// </summary>
		public ApsPackagesDumper ApsPackagesDumper(Server server, Admin admin)
	    {
	    	return m_apsPackagesDumper ?? (m_apsPackagesDumper = new ApsPackagesDumper(m_dumpAgent, server, admin));
	    }

		public ServerSettingsDumper ServerSettingsDumper
		{
			get { return m_serverSettingsDumper ?? (m_serverSettingsDumper = new ServerSettingsDumper(m_dumpAgent)); }
		}

		public VirusFilterDumper VirusFilterDumper
		{
			get { return m_virusFilterDumper ?? (m_virusFilterDumper = new VirusFilterDumper(m_dumpAgent)); }
		}
	}
}
