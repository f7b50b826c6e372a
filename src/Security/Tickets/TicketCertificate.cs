/*
 * Carries one certificate inside a ticket as a content type and raw bytes, stored as numbered BER
 * serialization fields 1 to 3.
 */
using System.Security.Cryptography.X509Certificates;

using Serialization;
using Common;

namespace Security.Tickets
{
    [Security.Serialization.BERProtocolSerialization(SecuritySerializationIdentifier.TicketCertificate)]
    public class TicketCertificate
    {
        [BERSerialization(1)]
        public string ContentType;
        [BERSerialization(2)]
        public TicketCertificateDisposition Disposition;
        [BERSerialization(3)]
        public byte[] Content;
    }
}
