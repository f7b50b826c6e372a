/*
 * Opens an outbound TCP connection to a fixed endpoint. The constructor creates an unconnected
 * TcpClient, and initialization starts an asynchronous connect. Its callback turns the outcome
 * into either a queued connected event or an error event, and termination closes the client before
 * base handling.
 */
#define VERBOSE
#undef VERBOSE

using System;
using System.Net;
using System.Net.Sockets;

using COR = Common.Stateful.StatefulObject;
using SSA = BRIVOTEC.Network.Sockets.Abstract;

namespace BRIVOTEC.Network.Sockets
{
    class RawOutgoingConnector : SSA.SocketConnector
    {
        protected IPEndPoint EP { get; }

        public override TcpClient C { get; }

        public override Boolean IsInbound => false;

        public override Object RemoteEP => EP;

        public RawOutgoingConnector(INetworkAdapter adapter, IPEndPoint ep) : base(adapter)
        {
            EP = ep;
            C = new TcpClient();
        }

        protected override void OnInitialize()
        {
            C.BeginConnect(EP.Address, EP.Port, ConnectCompleted, null);
        }

        protected override void OnEnterTerminating()
        {
            C?.Close();
            base.OnEnterTerminating();
        }

        /// <summary>
        /// EndConnect rethrows whatever ended the connect attempt, including closing the client
        /// while connecting. Any such exception is queued as an ErrorEvent instead of escaping the
        /// callback.
        /// </summary>
        private void ConnectCompleted(IAsyncResult ar)
        {
            try
            {
                C.EndConnect(ar);
                QueueEvent(new SocketConnectedEvent());
            }
            catch (System.Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
            }
        }
    }
}
