/*
 * Current state while the TicketCheckout callback runs.
 */
namespace Security.ECAP.States;

internal class ServerTicketCheckout : Pending
{
    public ServerTicketCheckout()
    {
    }
}
