/*
 * Pumps bytes both ways between an accepted TcpClient and a relay message pair on the network
 * adapter, each step running from a queued event. The constructor queues RelayConnectStart, which
 * dispatches the outgoing RelayMessage and starts the socket read. RelayConnectComplete attaches
 * the incoming relay and starts the relay read. Two loops then run side by side: socket read,
 * relay write, socket read; and relay read, socket write, relay read. Each loop passes one pooled
 * buffer along in its events until the step that finishes with it releases it, and failures in
 * either loop become a SocketErrorEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Common.Buffering;
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using System.Net.Sockets;

namespace BRIVOTEC.Components.SocketProxy
{

    internal class ForwarderContext: SocketProxyContext
    {
        /// <summary>
        /// Pending async results: non-null while the socket read, socket write, relay read or relay
        /// write is in flight, which ToString shows as r, s, R and S.
        /// </summary>
        private IAsyncResult _sendar;
        private IAsyncResult _readar;
        private IAsyncResult _relayread;
        private IAsyncResult _relaywrite;

        public NetworkAddress Address => Parent.Address;
        protected INetworkAdapter Adapter => Parent.Adapter;
        protected BufferPool BP => BufferPool.Instance;
        public NetworkAddress Destination { get; }
        public string NetworkDestination { get; }
        public TcpClient Client { get; }
        protected Stream SocketStream { get; }
        protected bool SocketIsWriting => _sendar != null;
        /// <summary>
        /// Buffer size for relay reads only; socket reads allocate Parent.BufferSize.
        /// </summary>
        public int BufferSize = 4096;
        protected RelayStream RelayInput => Incoming.Body;
        protected RelayStream RelayOutput => Outgoing.Body;
        protected RelayMessage Incoming { get; private set; }
        protected RelayMessage Outgoing { get; private set; }
        public long Session { get; }
        public bool WantRelay => true;
        protected bool WasClosed { get; private set; }


        public ForwarderContext(SocketProxyForwarder parent, TcpClient client, long session, NetworkAddress relaydestination, string networkdestination)
            : base(parent)
        {
            Client = client ?? throw new ArgumentNullException("client");
            NetworkDestination = networkdestination;
            Destination = relaydestination;
            Session = session;
            // TcpClient.GetStream requires a connected client, so the context must be built on a
            // socket that is still connected.
            SocketStream = Client.GetStream();
            // Queued after all fields are set, because its handler reads Address, Destination,
            // Session and NetworkDestination.
            QueueEvent(new Events.RelayConnectStartEvent(this));
        }

        public override string ToString() 
            => GetType().Name + "(" 
                + (_readar == null ? " " : "r")
                + (_sendar == null ? " " : "s")
                + (_relayread == null ? " " : "R")
                + (_relaywrite == null ? " " : "S")
                + ")";

        public override IEnumerable<object> GetRelayStreams()
        {
            var input = RelayInput;
            if(input != null) yield return input;
            var output = RelayOutput;
            if(output != null) yield return output;
        }

        public override void SocketReadStart(Events.SocketReadStartEvent e)
        {
            // The pooled buffer is passed as async state so the completion handler can recover it;
            // the callback only queues an event, so EndRead runs inside the event handler.
            byte[] buffer = BP.Allocate(Parent.BufferSize, "U3977-07");

            _readar = SocketStream.BeginRead(
                buffer, 0, buffer.Length,
                (ar) => QueueEvent(new Events.SocketReadCompleteEvent(this, ar)), buffer);
        }

        public override void SocketReadComplete(Events.SocketReadCompleteEvent e)
        {
            // When bytes arrive, the buffer moves to RelayWriteStartEvent and the local becomes
            // null, so finally passes null instead of the handed-on buffer. Zero bytes means the
            // peer closed, which is thrown and caught like any error so it reaches SocketError.
            byte[] buffer = e.AR.AsyncState as byte[];

            try
            {
                _readar = null;
                int count = SocketStream.EndRead(e.AR);

                if(count > 0)
                {
                    QueueEvent(new Events.RelayWriteStartEvent(this, buffer, count));
                    buffer = null;
                }
                else
                {
                    throw new Network.Exceptions.ConnectionClosedException("W4053-16: socket connection closed.");
                }
            }
            catch(Exception ex)
            {
                QueueEvent(new Events.SocketErrorEvent(this, ex));
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        public override void SocketWriteStart(Events.SocketWriteStartEvent e)
        {
            int count = e.Count;

            // The buffer came from a relay read and is released in SocketWriteComplete.
            _sendar = SocketStream.BeginWrite(
                e.Buffer,
                0,
                count,
                (ar) => QueueEvent(new Events.SocketWriteCompleteEvent(this, ar)),
                e.Buffer);
        }

        public override void SocketWriteComplete(Events.SocketWriteCompleteEvent e)
        {
            // The written buffer is released whatever the outcome, and only a successful write
            // starts the next relay read, so the relay is read again only after the socket has
            // taken the previous chunk.
            byte[] buffer = e.AR.AsyncState as byte[];

            try
            {
                _sendar = null;
                SocketStream.EndWrite(e.AR);
                QueueEvent(new Events.RelayReadStartEvent(this));
            }
            catch(Exception ex)
            {
                QueueEvent(new Events.SocketErrorEvent(this, ex));
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        public override void SocketError(Events.SocketErrorEvent e)
        {
            // Only the first error acts, whichever loop raised it; the socket is closed not here
            // but in RelayClosed.
            if(!WasClosed)
            {
                WasClosed = true;

                // induces GRACEFUL SHUTDOWN on server side
                if(Outgoing != null)
                {
                    Outgoing.Body.Flush();
                }
            }
        }

        public override void RelayConnectStart(Events.RelayConnectStartEvent e)
        {
            // Outgoing is set before the socket read is queued, since RelayWriteStart writes into
            // its body.
            Outgoing = new RelayMessage(null)
            {
                Sender = Address,
                Recipient = Destination,
                Type = new MessageType { TypeID = MessageType.UniqueTypeID.Generic },
                Session = Session
            };

            if(NetworkDestination != null)
            {
                Outgoing.Setup = new RelaySetupData { NetworkDestination = NetworkDestination };
            }

            Adapter.Dispatch(Outgoing, null);
            QueueEvent(new Events.SocketReadStartEvent(this));
        }

        public bool RelayConnectComplete(RelayMessage relay)
        {
            // Becomes the source of RelayInput, and no relay read is queued before this call;
            // always returns true.
            Incoming = relay;

            QueueEvent(new Events.RelayReadStartEvent(this));
            return true;
        }

        public void RelayInputAvailable()
        {
        }

        public override void RelayReadStart(Events.RelayReadStartEvent e)
        {
            // Any failure in Allocate or BeginRead becomes a SocketErrorEvent, and finally returns
            // the buffer unless BeginRead took it.
            byte[] buffer = null;

            try
            {
                buffer = BP.Allocate(BufferSize, "U3977-08-forwarder-relay-read");
                // reads what is available in the relay from its stream

                _relayread = RelayInput.BeginRead(
                    buffer, 0, buffer.Length,
                    (ar) => QueueEvent(new Events.RelayReadCompleteEvent(this, ar)), buffer);

                buffer = null;
            }
            catch(Exception ex)
            {
                QueueEvent(new Events.SocketErrorEvent(this, ex));
            }
            finally
            {
                BP.Release(buffer);
            }
        }
        

        public override void RelayReadComplete(Events.RelayReadCompleteEvent e)
        {
            // Example: 1500 bytes read into a 4096-byte buffer queue a SocketWriteStartEvent with
            // that buffer and count 1500, so the socket write sends only those bytes.
            byte[] buffer = e.AR.AsyncState as byte[];

            try
            {
                _relayread = null;
                int count = RelayInput.EndRead(e.AR);
                // A count of 0 means the relay input has ended, so no socket write or further
                // relay read is started and the buffer is released.
                if(count > 0)
                {
                    QueueEvent(new Events.SocketWriteStartEvent(this, buffer, count));
                    buffer = null;
                }
            }
            catch(Exception ex)
            {
                QueueEvent(new Events.SocketErrorEvent(this, ex));
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        public override void RelayWriteStart(Events.RelayWriteStartEvent e)
        {
            // The length is captured for the completion event; if BeginWrite throws, finally
            // returns the buffer to the pool and the exception leaves this handler.
            int length = e.Count;

            byte[] buffer = e.Buffer;

            try
            {
                _relaywrite = RelayOutput.BeginWrite(
                    buffer,
                    0,
                    length,
                    (ar) => QueueEvent(new Events.RelayWriteCompleteEvent(this, ar, length)), buffer);

                buffer = null;
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        public override void RelayWriteComplete(Events.RelayWriteCompleteEvent e)
        {
            // Returns the buffer that came from the socket read and, after a successful write,
            // starts the next socket read, closing the socket-to-relay loop.
            byte[] buffer = e.AR.AsyncState as byte[];

            try
            {
                _relaywrite = null;
                RelayOutput.EndWrite(e.AR);
                QueueEvent(new Events.SocketReadStartEvent(this));
            }
            catch(Exception ex)
            {
                QueueEvent(new Events.SocketErrorEvent(this, ex));
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        public void RelayClosed()
        {
            // Closes the client only while it still reports Connected.
            if(Client.Connected)
            {
                Client.Close();
            }
        }
    }
}
