/*
 * Pending state marked AcceptValidation and NoItemsAfter, with no other members.
 */
namespace Security.ECAP.States;

internal class ServerPeerResponseOK : Pending, AcceptValidation, NoItemsAfter
{
    public ServerPeerResponseOK()
    {
    }
}
