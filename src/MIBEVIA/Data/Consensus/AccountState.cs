using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Consensus
{
    // An instance which defines the state of an account which can be expected at a given point id.
    public class AccountState : ConsensusAttachment
    {
        public byte[] AccountIdentifier;                // The account identifier.
        /// <summary>
        /// Sequence and key together name the expected ledger head at this state.
        /// </summary>
        public long LastBlockSequence;                  // The last block's sequence on the independent ledger.
        public byte[] LastBlockKey;                     // The last block's key on the independent ledger.
        /// <summary>
        /// Reference to the most recent coin minted or registered for this account.
        /// </summary>
        public CoinInFlight LastMintedCoin;                 // The last minted or registered coin reference.
    }
}
