namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Holds the redundancy range that a contingent is kept within.
    /// </summary>
    public class ContingentManifest
    {

        /// <summary>
        /// A redundancy value that results in contingents conserving membership unless violated by administration action.
        /// </summary>
        public int MinimumRedundancy;

        /// <summary>
        /// Should be 2 * tolerance.
        /// </summary>
        public int MaximumRedundancy;
    }
}
