/*
 * Holds one ticket signature, the signer's key ID and the signature bytes, as BER serialization
 * fields 1 and 2.
 */
using System.Security.Cryptography.X509Certificates;

using Serialization;
using Common;
using Security.Interfaces.Principals;

namespace Security.Tickets
{
    [Security.Serialization.BERProtocolSerialization(SecuritySerializationIdentifier.TicketSignature)]
    public class TicketSignature
    {
        [BERSerialization(1)]
        public string Signer;
        [BERSerialization(2)]
        public byte[] VerifyData;
    }
}
