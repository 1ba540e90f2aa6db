using System;

namespace psaobsolete
{
	/// <summary>
	/// Names of the system users that the panel makes for its accounts.
	/// </summary>
	public partial class psa
	{
		/// <summary>
		/// The account name alone, from "DOMAIN\name" or "name@domain".
		/// </summary>
		public static string getUserNameWithoutDomain(string userName)
		{
			if (string.IsNullOrEmpty(userName))
				return userName;
			int slash = userName.LastIndexOf('\\');
			if (slash >= 0)
				return userName.Substring(slash + 1);
			int at = userName.IndexOf('@');
			return at >= 0 ? userName.Substring(0, at) : userName;
		}

		/// <summary>
		/// The server that keeps the panel's users: the domain this machine belongs to, or empty
		/// when they are this machine's own users.
		/// </summary>
		public static string getUserDomainServerName(string userName)
		{
			string domain = Environment.UserDomainName;
			return string.IsNullOrEmpty(domain) || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? string.Empty : domain;
		}
	}
}
