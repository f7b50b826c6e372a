/*
 * Current while a Response is validated; it is marked AcceptCertificate.
 */
namespace Security.ECAP.States;

internal class ServerProcessResponse : Pending, AcceptCertificate
{
    public ServerProcessResponse()
    {
    }
}
