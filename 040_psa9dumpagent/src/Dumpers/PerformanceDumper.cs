/*
 * Reads a domain's or subdomain's connection limit and traffic bandwidth from its hosting row and
 * returns them as a Performance object. The result is null when there is no matching row or when
 * the query fails.
 */
using psadumpagent;
using System;
using psadumpschema;

namespace psa9dumpagent.Dumpers
{
    sealed internal class PerformanceDumper : Dumper
    {
        public PerformanceDumper(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        { }


        public Performance getPerformanceSettings(string domainAscName, string subDomainAscName = null)
        {
            Performance performance = null;
            try
            {
                // A subdomain is looked up by its full name, so "blog" and "example.com" give
                // "blog.example.com"; if the subdomain is blank, the domain name is used alone.
                using (PSASQLRecordSet dbRs = Db.query("SELECT h.max_connection, h.traffic_bandwidth FROM hosting AS h JOIN domains AS d ON d.id = h.dom_id WHERE d.name = '?'",
                    string.IsNullOrWhiteSpace(subDomainAscName) ? domainAscName : subDomainAscName + "." + domainAscName))
                {
                    if (dbRs.next())
                    {
                        performance = new Performance
                        {
                            maxConnections = dbRs["max_connection"],
                            trafficBandwidth = dbRs["traffic_bandwidth"]
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only reported as a warning, and the method goes on to return null.
                DumpEnv.addWarning("Unable to dump performance settings", ex.Message);
            }

            return performance;
        }
    }
}
