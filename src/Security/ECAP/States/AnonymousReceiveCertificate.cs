/*
 * Pending state without markers, matched by its type alone.
 */
namespace Security.ECAP.States;

internal class AnonymousReceiveCertificate : Pending
{
    public AnonymousReceiveCertificate()
    {
    }
}
