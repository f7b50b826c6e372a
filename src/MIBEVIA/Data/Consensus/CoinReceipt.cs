using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Consensus
{
    // Identifies a coin which was taken off the audit chain.
    public class CoinReceipt : CoinAttachment
    {
        /// <summary>
        /// Carries both sender and receiver ledger keys so the coin's transfer can be matched on
        /// either ledger.
        /// </summary>
        public byte[] SenderBlockKey;      // Sender coin block's key on his ledger
        public byte[] ReceiverBlockKey;    // Receiver coin block's key on his ledger

        public byte[] DigestOfVouchers;    // Digest of the coin's vouchers
        public byte[] Payload;             // Encrypted and authenticated payload

    }
}
