using System;


namespace BRIVOTEC.Consensus.Data
{
    public class StatisticsSummary
    {
        /// <summary>
        /// Name of the consensus contingent nodes that are stored within.
        /// </summary>
        public string ContingentName;

        /// <summary>
        /// The timestamp of when this analysis was performed.
        /// </summary>
        public DateTime Timestamp;

        /// <summary>
        /// Local address of consensus node 
        /// </summary>
        public byte[] Address;

        /// <summary>
        /// True if disk storage is disabled.
        /// </summary>
        public bool IsDisabled;

        /// <summary>
        /// These are the key capacity and count, the mean affinity, and the interval quotient, with
        /// each bucket detailing one band.
        /// </summary>
        public long MaximumNumberOfKeys;

        public int TotalNumberOfKeys;

        public double AffinityAverage;

        public int IntervalQuotient;

        public StatisticsBucket[] Buckets;
    }
}
