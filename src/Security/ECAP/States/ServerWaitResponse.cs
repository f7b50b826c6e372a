/*
 * Entered after the Challenge; it accepts either a Request or a Response.
 */
namespace Security.ECAP.States;

internal class ServerWaitResponse : Pending
{
    public ServerWaitResponse()
    {
    }
}
