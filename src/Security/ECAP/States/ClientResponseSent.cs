/*
 * Pending state with no marker interfaces of its own.
 */
namespace Security.ECAP.States;

internal class ClientResponseSent : Pending
{
    public ClientResponseSent()
    {
    }
}
