// The backup manager's part for the panel's dump agent (040): creates PsaDumpEnv with DumpParams,
// selects the objects, calls Dump() and writes the session's result.
//   PanelDump REPOSITORY [--configuration-only] [--session=DIR] [--reseller=L,..] [--client=L,..] [--domain=N,..]
// With no selection the whole server is dumped (admin, its accounts and domains, server settings).
using System;
using System.IO;
using psadumpagent;
using psa9dumpagent;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length == 0 || args[0].StartsWith("--"))
		{
			Console.Error.WriteLine("usage: PanelDump REPOSITORY [--configuration-only] [--session=DIR] [--reseller=L,..] [--client=L,..] [--domain=N,..]");
			return 2;
		}
		var p = new DumpParams { m_repositoryUrl = Path.GetFullPath(args[0]), m_verboseLevel = 5 };
		string[] resellers = null, clients = null, domains = null;
		foreach (string arg in args)
		{
			string value = arg.Substring(arg.IndexOf('=') + 1);
			if (arg == "--configuration-only") p.ConfigurationOnly = true;
			else if (arg.StartsWith("--session=")) p.m_sessionPath = Path.GetFullPath(value);
			else if (arg.StartsWith("--reseller=")) resellers = value.Split(',');
			else if (arg.StartsWith("--client=")) clients = value.Split(',');
			else if (arg.StartsWith("--domain=")) domains = value.Split(',');
		}
		if (p.m_sessionPath == null)
			p.m_sessionPath = Path.Combine(Path.GetTempPath(), "dump-session-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(p.m_sessionPath);
		Directory.CreateDirectory(p.m_repositoryUrl);

		bool failed = false;
		try
		{
			using (var env = new PsaDumpEnv(p))
			{
				if (resellers == null && clients == null && domains == null)
				{
					env.SelectAll();
					env.SelectServer();
				}
				if (resellers != null) env.SelectResellers(resellers);
				if (clients != null) env.SelectClients(clients);
				if (domains != null) env.SelectDomains(domains);
				env.Dump();
				Console.WriteLine("dump {0}", Path.Combine(p.m_repositoryUrl, env.MainDumpFileName));
			}
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.Message);
			failed = true;
		}
		Console.WriteLine("{0} (session {1})", DumpEnv.writeExecuteResult(p.m_sessionPath, failed), p.m_sessionPath);
		return failed ? 1 : 0;
	}
}
