/*
 * Pending state with no markers, recognized by its type alone.
 */
namespace Security.ECAP.States;

internal class ServerPeerSet : Pending
{
    public ServerPeerSet()
    {
    }
}
