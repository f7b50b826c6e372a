/*
 * Plain Pending state with no extra marker interfaces.
 */
namespace Security.ECAP.States;

internal class AnonymousPasswordSent : Pending
{
    public AnonymousPasswordSent()
    {
    }
}
