using System;
using System.Net;
using System.Threading.Tasks;
using System.Web;

using Communication.Server.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.WebSockets;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;

using Serialization.OBTANOR;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    public class CubeNotificationListenerTests
    {
        /// <summary>
        /// A host's web socket (as CUBE_GET upgrades): it reads the client's NotificationControl
        /// and pushes one indication for the anchor named by the instance.
        /// </summary>
        private class Host : global::Communication.Interfaces.IHttpHandler, IRawSocketService
        {
            public event EventHandler Closed;
            public string Instance;
            public readonly TaskCompletionSource<bool> Attached = new TaskCompletionSource<bool>();
            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context)
            {
                var connect = context.ConnectExtract();
                ((IRawSocketContext)context).SwitchToRawMode(this);
                context.ConnectConfirm(connect);
            }

            public void Start(IRawSocketContext context, object rsparam)
            {
                Task.Run(async () =>
                {
                    var serializer = DRATAVELFactory.GetSerializer();
                    var ws = new WebSocketProtocol(context);
                    var frame = await ws.WaitForFrame();
                    var buffer = new byte[frame.PayloadLength];
                    for (int n = 0; n < buffer.Length;) n += await ws.ReadAsync(buffer, n, buffer.Length - n);
                    Instance = serializer.DeserializeFromBuffer<NotificationControl>(buffer).Instance;
                    await Attached.Task;

                    foreach (var message in new object[] { new NotificationControl { Instance = Instance }, new NotificationIndication { AnchorKey = new byte[] { 4, 5 } } })
                    {
                        var bytes = serializer.SerializeToArray(message);
                        await ws.WriteAsync(bytes, 0, bytes.Length);
                        await ws.FlushAsync();
                    }
                });
            }

            public void Stop(IRawSocketContext context) => Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The host's notification hub as the CUBE web socket service sees it: records the receiver
        /// registered and the one closed.
        /// </summary>
        private class Receivers : INotificationManager, global::DRATAVEL.Network.Abstract.IFunctionCallContext, global::Communication.Interfaces.IHttpHandler
        {
            public readonly TaskCompletionSource<INotificationReceiver> Registered = new TaskCompletionSource<INotificationReceiver>(), Closed = new TaskCompletionSource<INotificationReceiver>();
            public void RegisterReceiver(INotificationReceiver receiver) => Registered.TrySetResult(receiver);
            public void CloseReceiver(INotificationReceiver receiver) => Closed.TrySetResult(receiver);
            public void SendNotification(NotificationIndication indication) { }

            public global::DRATAVEL.IDRATAVELDA DA => null;
            public global::DORLERIA.Streams.Abstract.ILocalStreamRepository LSR => null;
            public global::DRATAVEL.Security.IAuthorizationTicket Ticket => null;
            public INotificationManager Notifications => this;
            public object HC => null;
            public global::DRATAVEL.Network.Abstract.IWebDispatcher Dispatcher => null;

            public bool IsReusable => true;
            public void ProcessRequest(HttpContextBase context)
            {
                var connect = context.ConnectExtract();
                ((IRawSocketContext)context).SwitchToRawMode(new global::DRATAVEL.Network.WS.CUBEWebSocketService(this));
                context.ConnectConfirm(connect);
            }
        }

        [Fact]
        public async Task AClosedConnectionUnregistersTheReceiverItsNotificationControlRegistered()
        {
            var receivers = new Receivers();
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", receivers);

                var client = new CubeHttpClient { Location = "http://127.0.0.1:" + server.Port + "/" };
                using (await client.CreateNotificationListener("i-2"))
                {
                    Assert.Same(receivers.Registered.Task, await Task.WhenAny(receivers.Registered.Task, Task.Delay(30000)));
                }

                Assert.Same(receivers.Closed.Task, await Task.WhenAny(receivers.Closed.Task, Task.Delay(30000)));
                Assert.Same(receivers.Registered.Task.Result, receivers.Closed.Task.Result);
            }
        }

        [Fact]
        public async Task ListenerRegistersItsInstanceAndRaisesEachIndication()
        {
            var host = new Host();
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", host);

                var client = new CubeHttpClient { Location = "http://127.0.0.1:" + server.Port + "/" };
                var received = new TaskCompletionSource<byte[]>();

                using (var listener = await client.CreateNotificationListener("i-1"))
                {
                    listener.AnchorAttachment += (s, e) => received.TrySetResult(e.AnchorKey);
                    host.Attached.SetResult(true);

                    Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(30000)));
                    Assert.Equal(new byte[] { 4, 5 }, received.Task.Result);
                    Assert.Equal("i-1", host.Instance);
                }
            }
        }
    }
}
