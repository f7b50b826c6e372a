/*
 * Wraps a TcpClient that is already connected as an inbound connector. The constructor records the
 * client's remote endpoint, and termination closes the client before the base handling runs.
 */
#define VERBOSE
#undef VERBOSE

using System;
using System.Net.Sockets;

using SSA = BRIVOTEC.Network.Sockets.Abstract;

namespace BRIVOTEC.Network.Sockets
{
    class RawIncomingConnector : SSA.SocketConnector
    {
        public override TcpClient C { get; }

        public override Boolean IsInbound => true;

        public override Object RemoteEP { get; }

        public RawIncomingConnector(INetworkAdapter adapter, TcpClient c) : base(adapter)
        {
            RemoteEP = c.Client.RemoteEndPoint;
            C = c;
        }

        protected override void OnInitialize()
        {
            // No connect step is needed because the client is already connected, so the connected
            // event is queued at once.
            QueueEvent(new SocketConnectedEvent());
        }

        protected override void OnEnterTerminating()
        {
            C?.Close();
            base.OnEnterTerminating();
        }
    }
}
