using BRIVOTEC.Consensus.Data.Persistent;


namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Represents the data returned from a read/write replication to indicate if there are other candidates that already had the data, and persistent write result.
    /// </summary>
    public class ConsensusReplicationResult
    {
        /// <summary>
        /// Carries the replication status code, the key it concerns and the identifier of the
        /// replying node's record.
        /// </summary>
        public int Status;
        
        public byte[] ConsensusKey;

        /// <summary>
        /// Container for the number of records a consensus node has when replying to a API request.
        /// </summary>
        public int NumberOfRecords;

        /// <summary>
        /// The numeric record identifier reported back with the result.
        /// </summary>
        public int RID;
    }
}
