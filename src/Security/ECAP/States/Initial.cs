/*
 * Abstract group of starting states; the state layer's constructor rejects anything else.
 */
namespace Security.ECAP.States;

internal abstract class Initial : ProtocolState
{
    protected Initial()
    {
    }
}
