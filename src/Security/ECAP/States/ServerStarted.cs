/*
 * Derives directly from ProtocolState; AcceptSecret lets the server compute the secret with (R2,
 * R1).
 */
namespace Security.ECAP.States;

internal class ServerStarted : ProtocolState, AcceptSecret, AcceptValidation
{
    public ServerStarted()
    {
    }
}
