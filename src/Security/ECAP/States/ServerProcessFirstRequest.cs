/*
 * Held briefly while the server builds its first credential Status.
 */
namespace Security.ECAP.States;

internal class ServerProcessFirstRequest : Pending
{
    public ServerProcessFirstRequest()
    {
    }
}
