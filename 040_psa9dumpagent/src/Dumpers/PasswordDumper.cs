/*
 * Resolves account passwords for the other dumpers from the accounts table, caching each id's
 * password and type. The constructor preloads every account. On a cache miss,
 * CreateAccountPassword runs a single-row query and adds the result to the cache. Whenever no
 * password is found, it returns an empty one of type random, with a warning that restoration will
 * generate one.
 */
using System;
using System.Collections.Generic;
using psadumpschema.Types;
using psadumpagent;

namespace psa9dumpagent.Dumpers
{
	internal sealed class PasswordDumper : Dumper
	{
		private Dictionary<string, KeyValuePair<string, PasswordType>> m_passwordsCache;

		public PasswordDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
			loadPasswordsCache();
		}

		private void loadPasswordsCache()
		{
			m_passwordsCache = new Dictionary<string, KeyValuePair<string, PasswordType>>();
			using (PSASQLRecordSet rs = Db.query("select `id`, `password`, `type` from accounts"))
			{
				while (rs.next())
				{
					string id = null;
					try
					{
						id = rs["id"];
						string pass = rs["password"];
						m_passwordsCache.Add(id, new KeyValuePair<string, PasswordType>(pass, rs.getEnum<PasswordType>("type")));
					}
					catch (Exception e)
					{
						// A row whose id repeats or whose type does not parse is reported as an
						// error and left out of the cache.
						DumpEnv.onError(String.Format("Unable to get psa.account data for id {0}", id), e);
					}
				}
			}

		}

		public Password CreateAccountPassword(string accountId)
		{
			// The default result, empty text with type random, returned by every path that finds
			// no password.
			Password password = new Password(String.Empty, PasswordType.random);

			if (String.IsNullOrEmpty(accountId))
			{
				DumpEnv.addWarning("Unable to find the password for the account: the account id is empty. The random password will be generated during restoration from this backup.");
				return password;
			}

			if (m_passwordsCache.ContainsKey(accountId))
			{
				((TextTypeEntity) password).Value = m_passwordsCache[accountId].Key;
				password.type = (PasswordTypeEntity) m_passwordsCache[accountId].Value;
				return password;
			}
				using (PSASQLRecordSet rs = Db.query("select `password`, `type` from accounts where `id` = ?", accountId))
				{
					if (rs.next())
					{
						try
						{
							// Cached so a later call for the same account is served without a
							// query.
							m_passwordsCache.Add(accountId, new KeyValuePair<string, PasswordType>(rs["password"], rs.getEnum<PasswordType>("type")));
							((TextTypeEntity) password).Value = m_passwordsCache[accountId].Key;
							password.type = (PasswordTypeEntity) m_passwordsCache[accountId].Value;
							return password;
						}
						catch (Exception e)
						{
							DumpEnv.addWarning(String.Format("Unable to get the password for the account #{0}: {1}. The random password will be generated during restoration from this backup.", accountId, e.Message));
							return password;
						}
					}
				}
			DumpEnv.addWarning(String.Format("Unable to find the password for the account #{0}. The random password will be generated during restoration from this backup.", accountId));

			return password;
		}
	}
}
