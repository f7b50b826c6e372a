/*
 * Abstract group base for interactive states; it holds no data.
 */
namespace Security.ECAP.States;

internal abstract class Interactive : ProtocolState
{
    protected Interactive()
    {
    }
}
