/*
 * Pending state that carries the AcceptValidation marker interface.
 */
namespace Security.ECAP.States;

internal class AnonymousFirstRequest : Pending, AcceptValidation
{
    public AnonymousFirstRequest()
    {
    }
}
