using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Consensus
{
    // Identifies a coin in flight from the sender to a receiver.
    public class CoinInFlight : CoinAttachment
    {
        /// <summary>
        /// Sender ledger key, tokens and voucher digest together identify the coin in transit.
        /// </summary>
        public byte[] SenderBlockKey;      // Sender coin block's key on his ledger
        public byte[] SenderToken;         // Sender's authenticating token
        public byte[] MinterToken;         // Minter's authenticating token

        /// <summary>
        /// Expected to match ComputeDigestOfAmounts over the coin's vouchers.
        /// </summary>
        public byte[] DigestOfVouchers;   // Digest of the coin's vouchers
        public byte[] Payload;            // Encrypted and authenticated payload
    }
}
