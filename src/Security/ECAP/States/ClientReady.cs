/*
 * Ready state for the client side, with no extra markers.
 */
namespace Security.ECAP.States;

internal class ClientReady : Ready
{
    public ClientReady()
    {
    }
}
