/*
 * Message base hierarchy: Message, then ContingentMessage, then ConsensusMessage, then KeyMessage,
 * which adds the consensus key that keyed messages carry.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Messages.Abstract
{
    public abstract class ConsensusMessage : ContingentMessage
    {
    }


    public abstract class ContingentMessage : Message
    {
    }

    public abstract class KeyMessage : ConsensusMessage
    {
        public ConsensusKey Key { get; set; }
    }
}
