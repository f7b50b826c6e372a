/*
 * Role of a ticket certificate: none, issuer or client, none being zero.
 */
namespace Security.Tickets;

public enum TicketCertificateDisposition
{
    none = 0,
    issuer = 1,
    client = 2,
}
