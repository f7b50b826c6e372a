/*
 * Ready state that has no additional marker interfaces.
 */
namespace Security.ECAP.States;

internal class AnonymousReady : Ready
{
    public AnonymousReady()
    {
    }
}
