/*
 * Base for state objects; ToString returns the runtime type name, which traces and error texts
 * use.
 */
namespace Security.ECAP;

internal abstract class ProtocolState
{
    public override string ToString() => this.GetType().Name;

    protected ProtocolState()
    {
    }
}
