using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Messages
{
    /// <summary>
    /// This message is sent in response to a request to inform the recipient that the request
    /// has failed.
    /// </summary>
    public class FailureMessage : ConsensusMessage
    {
        /// <summary>
        /// Sent in reply to a failed request; ReasonText is optional and may be null.
        /// </summary>
        public const ushort TypeID = 95;
        public FailureReasonCode ReasonCode;
        public string ReasonText;
        public override string ToString() => GetType().Name + "(" + Sender?.ToString() + "," + Recipient?.ToString() + "," + ReasonCode.ToString() + ")";
    }
}
