/*
 * Pending state without markers; traces show its type name.
 */
namespace Security.ECAP.States;

internal class ClientPeerSet : Pending
{
    public ClientPeerSet()
    {
    }
}
