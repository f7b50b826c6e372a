/*
 * Pending state marked with both AcceptValidation and NoItemsAfter.
 */
namespace Security.ECAP.States;

internal class ClientPeerChallengeOK : Pending, AcceptValidation, NoItemsAfter
{
    public ClientPeerChallengeOK()
    {
    }
}
