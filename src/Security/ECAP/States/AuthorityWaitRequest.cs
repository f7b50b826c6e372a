/*
 * Pending state with no markers, matched only by its type.
 */
namespace Security.ECAP.States;

internal class AuthorityWaitRequest : Pending
{
    public AuthorityWaitRequest()
    {
    }
}
