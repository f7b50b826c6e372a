/*
 * Ready state that implements no additional marker interfaces.
 */
namespace Security.ECAP.States;

internal class AuthorityPublished : Ready
{
    public AuthorityPublished()
    {
    }
}
