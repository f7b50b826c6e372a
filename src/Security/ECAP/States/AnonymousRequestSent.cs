/*
 * Pending state marked both AcceptValidation and AllowCertificate.
 */
namespace Security.ECAP.States;

internal class AnonymousRequestSent : Pending, AcceptValidation, AllowCertificate
{
    public AnonymousRequestSent()
    {
    }
}
