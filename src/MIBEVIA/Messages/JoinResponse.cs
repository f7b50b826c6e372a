using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// The minter's signatures of the first block.
    /// </summary>
    public class JoinResponse : ServiceResponse
    {
        public List<Signature> Signatures;
    }
}
