using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// The validator's signatures of the block.
    /// </summary>
    public class ValidationResponse : ServiceResponse
    {
        public List<Signature> Signatures;
    }
}
