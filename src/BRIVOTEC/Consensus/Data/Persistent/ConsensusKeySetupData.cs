using System;

using BRIVOTEC.Consensus.Data;


namespace BRIVOTEC.Consensus.Data.Persistent
{
    /// <summary>
    /// The setup record for one consensus key, holding its master timestamp and its replicated
    /// disposition.
    /// </summary>
    public class ConsensusKeySetupData
    {
        /// <summary>
        /// The unique identifier for the state data.
        /// </summary>
        public ConsensusKey Key;

        /// <summary>
        /// The timestamp of the final <see cref="BRIVOTEC.Consensus.Messages.MasterMessage"/> that will be used by the CUBE Node while transacting data for this key.
        /// </summary>
        public DateTime MasterTS;

        /// <summary>
        /// The replicated state of this key.
        /// </summary>
        public int Disposition;
    }
}
