/*
 * Pending state without markers, recognized only by its type.
 */
namespace Security.ECAP.States;

internal class ClientTicketProcess : Pending
{
    public ClientTicketProcess()
    {
    }
}
