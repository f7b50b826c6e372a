/*
 * Interactive state that additionally carries the CanSetActivationCode marker.
 */
namespace Security.ECAP.States;

internal class AnonymousActivation : Interactive, CanSetActivationCode
{
    public AnonymousActivation()
    {
    }
}
