/*
 * Pending state with no markers, distinguished by its type name.
 */
namespace Security.ECAP.States;

internal class ClientChallengeProcessed : Pending
{
    public ClientChallengeProcessed()
    {
    }
}
