using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Consensus
{
    // A ledger registration record.
    public class AccountRegistration : ConsensusAttachment
    {
        /// <summary>
        /// Ties a new account identifier to the first key of its ledger.
        /// </summary>
        public byte[] AccountIdentifier;                // Account Identifier
        public byte[] FirstBlockKey;                    // The first key on the account ledger
    }
}
