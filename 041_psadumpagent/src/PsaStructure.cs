/*
 * Lookups of the panel's accounts and domains that a dump uses to choose and place its objects,
 * each left to a derived class except GetDomainFromId. That one is built on GetDomainsFromId, so
 * every implementation serves both. The environment given at construction is kept for derived
 * classes through Env.
 */
using System.Collections.Generic;

namespace psadumpagent
{
	/// <summary>
	/// The panel's accounts and domains as a dump selects them: names, ids, guids, owners and
	/// IPs. Accounts are known by login, domains by name.
	/// </summary>
	public abstract class PsaStructure
	{
		private readonly CommonEnv m_env;

		protected PsaStructure(CommonEnv env)
		{
			m_env = env;
		}

		protected CommonEnv Env
		{
			get { return m_env; }
		}

		/// <summary>
		/// The name of the domain with this id; null when there is none.
		/// </summary>
		public string GetDomainFromId(string domainId)
		{
			// Depends on GetDomainsFromId giving an empty array for an unknown id; missedIds is
			// discarded, so failure shows only as null.
			string[] missedIds;
			string[] domains = GetDomainsFromId(new string[] { domainId }, out missedIds);
			return domains.Length > 0 ? domains[0] : null;
		}

		/// <summary>
		/// The lists by owner take a login, the ones by id take ids and give back, through
		/// missedIds, the ids they left out.
		/// </summary>
		public abstract string[] GetResellers();
		public abstract string[] GetResellersFromId(string[] ids, out string[] missedIds);
		public abstract string[] GetClients(string ownerLogin);
		public abstract string[] GetClientsFromId(string[] ids, out string[] missedIds);
		public abstract string GetAccountNameFromId(string accountId);
		public abstract string GetAccountParentId(string accountLogin);
		public abstract bool IsAdmin(string accountLogin);
		public abstract bool IsClient(string accountLogin);
		public abstract bool IsReseller(string accountLogin);
		public abstract string[] GetDomains(string ownerLogin);
		public abstract string[] GetDomainsFromId(string[] ids, out string[] missedIds);
		public abstract string GetDomainId(string domainName);
		public abstract string GetDomainAscName(string domainName);
		public abstract string GetAdminId();
		public abstract string GetAdminGuid();
		public abstract string GetAdminName();
		public abstract string[] GetAdminClients();
		public abstract string[] GetAdminDomains();
		public abstract string[] GetAllAccounts();
		public abstract string[] GetAllDomains();
		public abstract string GetAccountGuid(string accountLogin);
		public abstract string GetAccountId(string accountLogin);
		public abstract string GetDomainGuid(string domainName);
		public abstract string[] GetAccountIps(string accountLogin);
		public abstract string GetAccountIpType(string accountLogin, string ipAddress);
		public abstract IList<string> GetDomainIps(string domainName);
		public abstract string GetDomainOwnerId(string domainName);
		public abstract IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName);
		public abstract List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains);
		public abstract bool IsDomainManagableByWebSrvMng(string domainName);
	}
}
