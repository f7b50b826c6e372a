/*
 * Adapts the stream connector to a TcpClient supplied by a subclass. The stream is taken lazily
 * from the client on first use, I/O counts as available only while the client is connected, and
 * endpoint lookups turn errors into a warning and a null result. A SocketConnectedEvent that
 * arrives in the Connecting state initializes the link and queues the write and read start events;
 * in any other state it is reported as unhandled. Entering termination closes the client before
 * the base class handling runs.
 */
using System;
using System.Net.Sockets;
using System.IO;

namespace BRIVOTEC.Network.Sockets.Abstract
{
    internal abstract class SocketConnector : StreamConnector
    {
        protected class SocketConnectedEvent : Common.Stateful.StatefulObject.EventBase
        {
            public SocketConnectedEvent() { }
        }

        /// <summary>
        /// Lazy defers GetStream until IO is first read, so creating the connector before the
        /// client is connected does not call GetStream.
        /// </summary>
        private Lazy<Stream> _io;
        public abstract TcpClient C { get; }

        protected override bool IsIOAvailable =>
            C?.Connected ?? false;

        protected override Stream IO => _io.Value;

        public override object LocalEP
        {
            get
            {
                try { return C?.Client?.LocalEndPoint; }
                catch (Exception e)
                { Warning("W4049-16: socket local endpoint unavailable [" + e.GetType().Name + "]:", e); return null; }
            }
        }

        public override object RemoteEP
        {
            get
            {
                try { return C?.Client?.RemoteEndPoint; }
                catch (Exception e)
                { Warning("W4049-56: socket remote endpoint unavailable [" + e.GetType().Name + "]:", e); return null; }
            }
        }

        public SocketConnector(INetworkAdapter adapter)
            : base(adapter)
        {
            // set up handlers
            AddHandler<SocketConnectedEvent>(ProcessSocketConnected);

            // Runs in the constructor so that _io is never null when IO is read.
            InvalidateIO();
        }

        private void InvalidateIO()
        {
            _io = new Lazy<Stream>(() => C.GetStream());
        }

        protected override void OnEnterTerminating()
        {
            C?.Close();

            base.OnEnterTerminating();
        }

        private void ProcessSocketConnected(SocketConnectedEvent e)
        {
            if (State is Connecting)
                LinkStart();
            else
                ReportUnhandledEvent(e);
        }

        protected void LinkStart()
        {
            // LinkInitialize runs before the start events are queued, so both the read and write
            // loops begin on an initialized link.
            LinkInitialize();

            QueueEvent(new WriteStartEvent());
            QueueEvent(new ReadStartEvent());
        }
    }
}
