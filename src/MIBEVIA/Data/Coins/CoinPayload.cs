using System.Collections.Generic;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Coins
{
    /// <summary>
    /// Decrypted coin content: voucher amounts and optional references.
    /// </summary>
    public class CoinPayload
    {
        public List<Amount> Vouchers;            // A summary of value representation
        public List<ReferenceElement> References; // Payload references
    }
}
