using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    public class AdapterTests
    {
        internal class RecordingNode : INetworkNode
        {
            public NetworkAddress Address { get; } = NetworkAddressManager.AllocateAddress("N");
            public BlockingCollection<Message> Received { get; } = new BlockingCollection<Message>();
            public Func<Message, IEnumerable<Message>> Reply = m => new Message[0];

            public IEnumerable<Message> Transact(Message message)
            {
                Received.Add(message);
                return Reply(message);
            }
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TwoAdaptersExchangeARelayMessage()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, FreePort());
            using (var server = new InternetNetworkAdapter())
            using (var client = new InternetNetworkAdapter())
            {
                var service = new RecordingNode();
                var caller = new RecordingNode();
                service.Reply = m =>
                {
                    var request = (RelayMessage)m;
                    var text = new StreamReader(request.Body).ReadToEnd();
                    var response = RelayMessage.CreateResponse(request);
                    var bytes = Encoding.UTF8.GetBytes("echo:" + text);
                    response.Body.Write(bytes, 0, bytes.Length);
                    response.Body.Flush();
                    return new[] { response };
                };
                server.Start();
                client.Start();
                server.Bind(service);
                client.Bind(caller);
                server.Bind(ep, BindAction.Bind);
                client.Bind(ep, BindAction.Connect);

                var message = new RelayMessage { Sender = caller.Address, Recipient = service.Address, Timestamp = DateTime.UtcNow };
                var body = Encoding.UTF8.GetBytes("ping");
                message.Body.Write(body, 0, body.Length);
                message.Body.Flush();
                client.Dispatch(message);

                Assert.True(caller.Received.TryTake(out var reply, 30000), "no reply");
                var relay = Assert.IsType<RelayMessage>(reply);
                Assert.Equal(message.Timestamp, relay.RequestTimestamp);
                Assert.Equal("echo:ping", new StreamReader(relay.Body).ReadToEnd());
            }
        }
    
        static byte[] ReadFrame(Stream input)
        {
            var frame = new byte[4];
            for (int read = 0; read < frame.Length; )
            {
                int count = input.Read(frame, read, frame.Length - read);
                if (count == 0) throw new EndOfStreamException();
                read += count;
                if (read == 4) Array.Resize(ref frame, 4 + BitConverter.ToInt32(frame, 0));
            }
            return frame;
        }

        [Fact]
        public void AFrameThatCameWithTheLastHandshakeFrameIsRead()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, FreePort());
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            var done = new ManualResetEventSlim();
            // passes the caller's bytes on, its last handshake frame and the frame after it in one
            // write; the listener's bytes after its handshake frame are held until the test is done
            new Thread(() =>
            {
                try
                {
                    using (var caller = relay.AcceptTcpClient())
                    using (var callee = new TcpClient())
                    {
                        for (int i = 0; !callee.Connected; i++)
                        {
                            try { callee.Connect(ep); }
                            catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                        }
                        var down = caller.GetStream();
                        var up = callee.GetStream();
                        new Thread(() =>
                        {
                            try
                            {
                                var answer = ReadFrame(up);
                                down.Write(answer, 0, answer.Length);
                                done.Wait();
                                up.CopyTo(down);
                            }
                            catch (Exception) { }
                        }) { IsBackground = true }.Start();
                        var hello = ReadFrame(down);
                        up.Write(hello, 0, hello.Length);
                        var last = ReadFrame(down).Concat(ReadFrame(down)).ToArray();
                        up.Write(last, 0, last.Length);
                        down.CopyTo(up);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            using (var server = new InternetNetworkAdapter())
            using (var client = new InternetNetworkAdapter())
            {
                server.Start();
                client.Start();
                server.Bind(ep, BindAction.Bind);
                client.Bind((IPEndPoint)relay.LocalEndpoint, BindAction.Connect);

                // the listener learns the caller's adapter from the caller's first frame
                Func<bool> known = () => server.Connections.Any(c => c.RemoteAddress == client.LocalAddress);
                for (int i = 0; i < 100 && !known(); i++) Thread.Sleep(100);
                Assert.True(known());
                done.Set();
            }
            relay.Stop();
        }

        [Fact]
        public void AConnectionTheListenerCannotServeIsClosed()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, FreePort());
            // a plain adapter has no protected connectors, so its protected listener cannot serve a caller
            using (var server = new global::BRIVOTEC.Network.Sockets.LocalNetworkAdapter())
            {
                server.Start();
                server.Bind(ep, BindAction.Bind);
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    using (var caller = new TcpClient())
                    {
                        for (int i = 0; !caller.Connected; i++)
                        {
                            try { caller.Connect(ep); }
                            catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                        }
                        caller.ReceiveTimeout = 10000;
                        Assert.Equal(0, caller.GetStream().Read(new byte[1], 0, 1));
                    }
                }
            }
        }

        [Fact]
        public void ConnectionIsRefusedWhenNobodyListens()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, FreePort());
            using (var client = new InternetNetworkAdapter())
            {
                client.Start();
                client.Bind(ep, BindAction.Connect);
                Exception error = null;
                for (int i = 0; i < 100 && error == null; i++)
                {
                    Thread.Sleep(100);
                    foreach (var connector in client.Connections)
                    {
                        error = error ?? connector.Error;
                    }
                }
                var refused = Assert.IsType<SocketException>(error is SocketException ? error : error?.GetBaseException());
                Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
                Assert.False(client.IsRouteAvailable(NetworkAddressManager.AllocateAddress("X")));
            }
        }

        /// <summary>AES with a zero key and IV, enough for the buffering under test.</summary>
        private class PlainProtectedStream : global::BRIVOTEC.Security.Abstract.ProtectedStream
        {
            protected override SymmetricAlgorithm CreateProtectionAlgorithm() => new AesManaged { Key = new byte[16] };
            protected override byte[] CreateNextIV() => new byte[16];
            protected override byte[] ValidateIV(byte[] argument) => argument;
        }

        /// <summary>A transport whose writes wait until the test lets them go.</summary>
        private class HeldTransport : MemoryStream
        {
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            public override void Write(byte[] buffer, int offset, int count)
            {
                Entered.Set();
                Release.Wait();
                base.Write(buffer, offset, count);
            }
        }

        [Fact]
        public void AWriteWhileTheBufferIsSentRaisesDataAvailableAgain()
        {
            using (var pio = new PlainProtectedStream())
            {
                int raised = 0;
                pio.DataAvailable += (sender, args) => Interlocked.Increment(ref raised);
                pio.EndWrite(pio.BeginWrite(new byte[] { 1 }, 0, 1, null, null));
                Assert.Equal(1, raised);

                // the connector sends the buffered byte while the user writes the next one
                var transport = new HeldTransport();
                var send = System.Threading.Tasks.Task.Run(() => pio.ProtectedRead(transport));
                Assert.True(transport.Entered.Wait(10000));
                var write = System.Threading.Tasks.Task.Run(() => pio.EndWrite(pio.BeginWrite(new byte[] { 2 }, 0, 1, null, null)));
                Thread.Sleep(500);
                transport.Release.Set();
                Assert.True(send.Wait(10000));
                Assert.True(write.Wait(10000));

                Assert.True(pio.IsDataAvailable);
                Assert.Equal(2, raised);
            }
        }
    }
}
