using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// Asks the minter to melt a coin into a receive block (or, without a block, about the coin).
    /// </summary>
    public class MeltRequest : ServiceRequest
    {
        public byte[] Next;
        public byte[] SenderToken;
        public byte[] MinterToken;
        public List<Signature> Signatures;
    }
}
