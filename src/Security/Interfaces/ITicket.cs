/*
 * Defines a ticket's read-only view: unique bytes, realm, authenticated names, certificates and
 * signatures.
 */
namespace Security.Interfaces
{
    public interface ITicket
    {
        byte [] Unique { get; }
        string Realm { get; }
        AuthenticatedName [] AuthenticatedNames { get; }
        Tickets.TicketCertificate [] Certificates { get; }
        Tickets.TicketSignature [] Signatures { get; }
    }
}
