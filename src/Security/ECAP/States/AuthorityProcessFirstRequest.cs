/*
 * Pending state marked AcceptSecret; secret computation here passes (R2, R1).
 */
namespace Security.ECAP.States;

internal class AuthorityProcessFirstRequest : Pending, AcceptSecret, AcceptValidation
{
    public AuthorityProcessFirstRequest()
    {
    }
}
