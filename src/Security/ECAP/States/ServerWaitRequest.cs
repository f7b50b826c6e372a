/*
 * Waiting for further Requests, each of which ProcessNextRequest answers.
 */
namespace Security.ECAP.States;

internal class ServerWaitRequest : Pending
{
    public ServerWaitRequest()
    {
    }
}
