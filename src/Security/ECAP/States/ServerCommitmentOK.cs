/*
 * Set after the shared secret is computed, while the Challenge is built.
 */
namespace Security.ECAP.States;

internal class ServerCommitmentOK : ProtocolState
{
    public ServerCommitmentOK()
    {
    }
}
