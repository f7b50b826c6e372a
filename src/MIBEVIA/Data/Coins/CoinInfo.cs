using System;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Coins
{
    public class CoinInfo
    {
        /// <summary>
        /// Error is meant to explain why the coin could not be inspected when IsAvailable is false.
        /// </summary>
        public bool IsAvailable;                // true, if the coin is available to be inspected (possibly locally cached from indices)
        public Exception Error;
        public CoinPayload Payload;
        /// <summary>
        /// Digest of Payload.Vouchers, as produced by ComputeDigestOfAmounts.
        /// </summary>
        public byte[] DigestOfVouchers;
        public byte[] SenderBlockKey;           // The ledger key of the last transfer or receive record on the sender's ledger
        public byte[] ProtectedPayload;
        public bool WasConsumed;                // true, if the coin has been mined or taken off the audit chain
    }
}
