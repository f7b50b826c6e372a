/*
 * Starting state of ECAProtocolServer; a Commitment message is accepted only here.
 */
namespace Security.ECAP.States;

internal class ServerInitial : Initial
{
    public ServerInitial()
    {
    }
}
