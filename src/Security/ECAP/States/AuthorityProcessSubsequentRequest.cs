/*
 * Pending state carrying only the AcceptValidation marker.
 */
namespace Security.ECAP.States;

internal class AuthorityProcessSubsequentRequest : Pending, AcceptValidation
{
    public AuthorityProcessSubsequentRequest()
    {
    }
}
