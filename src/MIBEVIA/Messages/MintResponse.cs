using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// The minter's token of the coin and its signatures of the block.
    /// </summary>
    public class MintResponse : ServiceResponse
    {
        public byte[] MinterToken;
        public List<Signature> Signatures;
    }
}
