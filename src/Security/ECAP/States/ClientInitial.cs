/*
 * Initial state, so the state layer's constructor check accepts it.
 */
namespace Security.ECAP.States;

internal class ClientInitial : Initial
{
    public ClientInitial()
    {
    }
}
