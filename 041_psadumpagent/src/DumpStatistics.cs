/*
 * Accumulates counts and sizes for virtual host, database and mail dumps. Each Add call counts one
 * dump and adds its dumped and on-disk sizes to running totals that only this class can change,
 * while outside code can set DumpSize freely.
 */
namespace psadumpagent
{
    public class DumpStatistics
    {
        public long VhostDumpsCount { get; private set; }
        public long VhostSizeOnFS { get; private set; }
        public long VhostSizeDumped { get; private set; }

        public long DbDumpsCount { get; private set; }
        public long DbSizeOnFS { get; private set; }
        public long DbSizeDumped { get; private set; }

        public long MailDumpsCount { get; private set; }
        public long MailSizeOnFS { get; private set; }
        public long MailSizeDumped { get; private set; }

        public long DumpSize { get; set; }

        /// <summary>
        /// The totals are plain long additions with no overflow check.
        /// </summary>
        public void AddVhostStatistics(long dumpedVhostSize, long vhostSize)
        {
            VhostDumpsCount++;
            VhostSizeDumped += dumpedVhostSize;
            VhostSizeOnFS += vhostSize;
        }

        public void AddDbStatistics(long dumpedDbSize, long dbSize)
        {
            DbDumpsCount++;
            DbSizeDumped += dumpedDbSize;
            DbSizeOnFS += dbSize;
        }

        public void AddMailStatistics(long dumpedMailSize, long mailSize)
        {
            MailDumpsCount++;
            MailSizeDumped += dumpedMailSize;
            MailSizeOnFS += mailSize;
        }    
    }
}
