/*
 * Interactive state that carries the CanSetPassword marker interface.
 */
namespace Security.ECAP.States;

internal class AnonymousPassword : Interactive, CanSetPassword
{
    public AnonymousPassword()
    {
    }
}
