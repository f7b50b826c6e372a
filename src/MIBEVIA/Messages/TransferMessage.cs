using System.Collections.Generic;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// What goes from sender to receiver: the sender's block key, the amounts, the references and
    /// the coin.
    /// </summary>
    public class TransferMessage
    {
        public byte[] BlockIdentifier;
        public List<Amount> Vouchers;
        public List<ReferenceElement> References;
        public byte[] Coin;
        // Filled in from the minter's coin inquiry; not part of the encoded message.
        public bool WasConsumed;
    }
}
