/*
 * Base class for dump objects that list or add a site's virtual host content, forwarding both
 * operations to a VHostContentBuilder built from the dump agent.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using ixvarel;

namespace psa9dumpagent
{
	//-------------------------------------------------------------------------------------
	abstract class VhostDumpObject : PSADumpObject
	{
		VHostContentBuilder m_vhostContentBuilder;

		protected VhostDumpObject(Psa9DumpAgent dumpAgent, object owner)
			: base(dumpAgent, owner)
		{
			// Each instance has its own builder, while the builder's domain vhost map is static
			// and shared.
			m_vhostContentBuilder = new VHostContentBuilder(DumpAgent);
		}

		protected virtual void addDomainVhost(Site domain, Phosting phosting, string vhostPath)
		{
			DumpEnv.addDebug("Dump virtual host content");
			m_vhostContentBuilder.AddDomainVhost(domain, phosting, vhostPath);
		}

		/// <summary>
		/// Returns a temporary listing file that the caller is responsible for deleting.
		/// </summary>
		protected string dumpDirectoryListing(string dirPath, string[] exclude, string user,	string password)
		{
			return m_vhostContentBuilder.DumpDirectoryListing(dirPath, exclude, user, password);
		}
	}
}
