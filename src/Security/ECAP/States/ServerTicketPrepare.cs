/*
 * Set while the server assembles the Ticket; it uses the implicit constructor.
 */
namespace Security.ECAP.States;

internal class ServerTicketPrepare : Pending
{
}
