/*
 * Abstract group base for ready states; it carries no data.
 */
namespace Security.ECAP.States;

internal abstract class Ready : ProtocolState
{
    protected Ready()
    {
    }
}
