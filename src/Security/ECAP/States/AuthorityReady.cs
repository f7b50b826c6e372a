/*
 * Ready state marked AuthorityCanPublish, AllowCertificate and AcceptValidation.
 */
namespace Security.ECAP.States;

internal class AuthorityReady : Ready, AuthorityCanPublish, AllowCertificate, AcceptValidation
{
    public AuthorityReady()
    {
    }
}
