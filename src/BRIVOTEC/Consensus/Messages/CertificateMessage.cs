/*
 * Consensus message that carries an array of certificates; MessageFactory leaves the array null
 * when it is given none.
 */
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Messages
{
    internal class CertificateMessage : ConsensusMessage
    {
        public const ushort TypeID = 82;
        public Certificate[] Certificates;
    }
}
