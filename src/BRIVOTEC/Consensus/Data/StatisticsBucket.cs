namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// The number of keys falling in one affinity band.
    /// </summary>
    public class StatisticsBucket
    {
        /// <summary>
        /// The affinity value expressed as a percentage.
        /// </summary>
        public double Affinity;

        public long NumberOfKeys;
    }
}
