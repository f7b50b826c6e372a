/*
 * Handles GET requests for the chat server. A request that carries an Upgrade header and yields a
 * WebSocket handshake is turned into a raw socket served by a chat notification service. Every
 * other GET is left to the base DAV handling. The WebSocket path needs a connection context that
 * supports raw sockets, rejects invalid handshakes and any requested subprotocols, and hands the
 * socket to the service before the handshake is confirmed.
 */
namespace Applications.Chat
{
    using QUASADEX.Commands;
    using Common;
    using Communication.Server.DAV;
    using Communication.Server.HTTP.Abstract;
    using Communication.Server.HTTP.WebSockets;
    using System.Threading.Tasks;
    using Communication.Server.DAV.Actions;

    class CHAT_GET : DAV_GET
    {
        public ChatServer ChatServer => (ChatServer)this.HC.Server;

        public CHAT_GET(DAVContext davc) : base(davc)
        {
        }

        public override Task<int> BeginExecute()
        {
            WebSocketConnect connect;
            // Both conditions must hold, so when ConnectExtract returns null despite an Upgrade
            // header, the request is still served as a plain GET.
            if (null != this.Request.Headers["Upgrade"] && null != (connect = WebSocketHandlerHelper.ConnectExtract(this.HC)))
            {
                return this.BeginWebSocketConnect(connect);
            }
            return base.BeginExecute();
        }

        private Task<int> BeginWebSocketConnect(WebSocketConnect connect)
        {
            IRawSocketContext context = null;
            if ((context = this.HC as IRawSocketContext) == null)
            {
                throw new System.NotSupportedException("E4488-20: WS raw socket not supported.");
            }

            // confirm the connection request and give control of the socket to the service in raw switching ...
            if (!connect.IsValid)
            {
                throw connect.Error ?? new Communication.Exceptions.WebSocketServerException("E4488-15: WS connection failed.");
            }

            if (connect.ProtocolsRequested.Length > 0)
            {
                throw new System.NotImplementedException("R4488-18: TODO: select from protocols " + connect.ProtocolsRequested.ToSeparatorList() + ".");
            }

            IRawSocketService service = new Services.ChatNotifyService(this.ChatServer.Collections);

            // give control to the derived service for starting or restarting separate communications ...
            context.SwitchToRawMode(service);

            WebSocketHandlerHelper.ConnectConfirm(this.HC, connect);
            return Task.FromResult(0);
        }
    }
}
