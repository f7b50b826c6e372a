/*
 * Input to the node entry's SetLastRTS; synchronization completes only when LostConsensusKeys is
 * null or empty.
 */
using System;


namespace BRIVOTEC.Consensus.Data
{
    public class SynchronizationData
    {
        public DateTime LastTimestamp;

        public ConsensusKey[] LostConsensusKeys;
    }
}
