using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// What the minter knows of the coin and its signatures of the receive block.
    /// </summary>
    public class MeltResponse : ServiceResponse
    {
        public byte[] SenderBlockKey;
        public byte[] Payload;
        public byte[] DigestOfVouchers;
        public bool WasConsumed;
        public List<Signature> Signatures;
    }
}
