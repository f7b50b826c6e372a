/*
 * Initial state, so it is accepted as a starting state.
 */
namespace Security.ECAP.States;

internal class AuthorityInitial : Initial
{
    public AuthorityInitial()
    {
    }
}
