/*
 * Accepts secret computation, which then passes (R1, R2) to CalculateSecret.
 */
namespace Security.ECAP.States;

internal class ClientStarted : Pending, AcceptSecret, AcceptCertificate
{
    public ClientStarted()
    {
    }
}
