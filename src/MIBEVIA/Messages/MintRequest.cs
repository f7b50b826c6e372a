using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// Asks the minter to mint a transfer block's vouchers into a coin.
    /// </summary>
    public class MintRequest : ServiceRequest
    {
        public List<Signature> Signatures;
        public byte[] Last;
        public byte[] Next;
        public byte[] DigestOfBalance;
        public byte[] DigestOfVouchers;
        public byte[] Payload;
        public byte[] SenderToken;
    }
}
