/*
 * Implements ITicket as a BER-serialized ticket whose unique bytes, realm, authenticated names,
 * certificates and signatures carry the serialization tags 1 to 5 in that order. The properties
 * can be set, so deserialization can fill them, while ITicket exposes them read-only.
 */
using Common;
using Security.Interfaces;
using Security.Serialization;
using Serialization;

namespace Security.Tickets
{
    /// <summary>
    /// Represents a ServiceTicket
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.ServiceTicket)]
    public class ServiceTicket : ITicket
	{
		[BERSerialization(1)]
		public byte [] Unique { get; set; }
		[BERSerialization(2)]
		public string Realm { get; set; }
		[BERSerialization(3)]
		public AuthenticatedName [] AuthenticatedNames { get; set; }
		[BERSerialization(4)]
		public TicketCertificate [] Certificates { get; set; }
		[BERSerialization(5)]
		public TicketSignature [] Signatures { get; set; }
        public override string ToString()
        {
            // Identifies the ticket by its unique bytes, rendered through To7String.
            return GetType().Name + "(" + Unique.To7String() + ")";
        }
    }
}
