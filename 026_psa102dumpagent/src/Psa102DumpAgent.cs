/*
 * Reports "10.2" as the dump version and returns this namespace's server, domain and site dump
 * objects from the factory overrides, so the inherited dump flow builds the 10.2 objects.
 */
using psadumpagent;
using psa9dumpagent;
using psadumpschema;
using psa100dumpagent;

namespace psa102dumpagent
{
	public class Psa102DumpAgent : psa101dumpagent.Psa101DumpAgent
	{
		public Psa102DumpAgent(DumpEnv dumpEnv, psadumpschema.FileNameStructureCreator fsCreator)
			:base(dumpEnv,fsCreator)
		{}

		public override string getDumpVersion()
		{
			return "10.2";
		}

		protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, psadumpschema.Server server)
		{
			return new ServerDumpObject(this, admin, server);
		}

		protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, Domain domain)
		{
			return new PSADomainObject(this,owner, domain);
		}

		/// <summary>
		/// Passes on the dumpAgent it is given, which need not be this instance.
		/// </summary>
		public override psa100dumpagent.SiteDumpObject CreateSiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
		{
			return new SiteDumpObject(dumpAgent, owner, site, webspace, webspaceSiteApps);
		}
	}
}
