using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// Asks a validator to validate the last block of a ledger.
    /// </summary>
    public class ValidationRequest : ServiceRequest
    {
        public List<Block> Blocks;
    }
}
