/*
 * Derives directly from ProtocolState, outside the Initial, Pending and Ready groups.
 */
namespace Security.ECAP.States;

internal class Failure : ProtocolState
{
    public Failure()
    {
    }
}
