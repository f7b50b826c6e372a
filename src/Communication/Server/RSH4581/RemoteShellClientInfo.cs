/*
 * Holds the remote network endpoint of a remote shell client.
 */
using System.Net;

namespace Communication.Server.RSH4581
{
    public class RemoteShellClientInfo
    {
        public EndPoint RemoteEndpoint;
    }
}
