/*
 * Runs a TCP network adapter that turns bind requests into listeners, outgoing connectors and
 * routing-table entries, keeping its own maps of listeners and connectors keyed by "tcp:" plus the
 * endpoint text. The constructor registers handlers for listener starts, accepted clients,
 * connection-manager availability changes and connector listings. Work raised on socket or manager
 * callbacks reaches the adapter through QueueEvent rather than by direct calls. Connectors come
 * from virtual factories and are registered with the connection manager on each state change. They
 * stay pending until they connect or close, and closed ones are removed and later disposed.
 * Routing rules are exchanged with peers through RoutingPull and RoutingPush against the NRT
 * table.
 */
namespace BRIVOTEC.Network.Sockets
{
    using Common;
    using Common.Stateful;
    using Exceptions;
    using Logical;
    using Logical.Data;
    using Physical;
    using Physical.Connections;
    using Physical.Elements;
    using Routing;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    public class LocalNetworkAdapter : NetworkAdapter, Network.Abstract.INetworkAdapterRouting
    {
        /// <summary>
        /// Address assigned through LocalAddress before its first read; when it is null, an address
        /// is allocated from the adapter tag instead.
        /// </summary>
        private NetworkAddress _givenlna;
        /// <summary>
        /// Evaluated once, on the first read of LocalAddress; from then on the setter throws.
        /// </summary>
        private readonly Lazy<NetworkAddress> _localaddress;
        /// <summary>
        /// Keyed "tcp:" plus the endpoint text, so binding the same endpoint twice yields only one
        /// listener.
        /// </summary>
        private readonly Dictionary<string, Listener> _listeners;
        /// <summary>
        /// Keyed by remote endpoint in the same "tcp:" format for outgoing and accepted
        /// connections, so there is one connector per remote endpoint.
        /// </summary>
        private readonly Dictionary<string, Network.Abstract.IConnector> _connectors;
        private readonly Lazy<Network.Abstract.IConnectionManager> _connectionmanager;
        /// <summary>
        /// Connectors that were started but have neither connected nor closed; ConnectorSetPending
        /// changes it under a lock on the set itself.
        /// </summary>
        private readonly HashSet<Network.Abstract.IConnector> _pendingconnectors;

        public override NetworkAddress LocalAddress
        {
            get => _localaddress.Value;
            set => SetLocalAddress(value);
        }
        /// <summary>
        /// The listing goes through the event queue and blocks until ProcessConnectorListing fills
        /// the result, so the connector map is read on the handler path and the caller gets an
        /// array snapshot.
        /// </summary>
        public sealed override IEnumerable<Network.Abstract.IConnector> Connections => QueueEvent(new ConnectorListingEvent()).WaitAndValidate().Result;
        protected override Network.Abstract.IConnectionManager CM => _connectionmanager.Value;
        protected override bool IsConnectionPending => 0 < _pendingconnectors.Count;

        public LocalNetworkAdapter()
        {
            // Both values are created lazily on first use, which lets a caller assign LocalAddress
            // after construction but before anything reads it.
            _localaddress = new Lazy<NetworkAddress>(ValidateLocalAddress);
            _connectionmanager = new Lazy<Network.Abstract.IConnectionManager>(ValidateConnectionManager);
            _connectors = new Dictionary<string, Network.Abstract.IConnector>();
            _listeners = new Dictionary<string, Listener>();
            _pendingconnectors = new HashSet<Network.Abstract.IConnector>();
            AddHandler<ListenerStartEvent>(ProcessListenerStart);
            AddHandler<ListenerAcceptedEvent>(ProcessListenerAccepted);
            AddHandler<ConnectionStateChangedEvent>(ProcessConnectionStateChanged);
            AddHandler<ConnectorListingEvent>(ProcessConnectorListing);
        }

        private void SetLocalAddress(NetworkAddress value)
        {
            // The address can be replaced only until LocalAddress has been read once; after that
            // the evaluated value is fixed.
            if(_localaddress.IsValueCreated)
            {
                throw new InvalidOperationException("E5082-17: local address already evaluated.");
            }
            _givenlna = value;
        }
        private NetworkAddress ValidateLocalAddress()
        {
            // A given address wins; otherwise one is allocated using Tag, or "N" when Tag is null.
            var result = _givenlna ?? NetworkAddressManager.AllocateAddress(Tag ?? "N");
            Trace(ShowVerbose, "M3972-08: using local address " + result?.ToString() + " public key " + result.PublicKey.KeyIdentifier.To20String() + ".");
            return result;
        }
        private Network.Abstract.IConnectionManager ValidateConnectionManager()
        {
            var result = new ConnectionManager();
            // Availability changes are not applied on the manager's callback; they are queued and
            // written to NRT later by ProcessConnectionStateChanged.
            result.AvailabilityChanged += (object sender, ConnectionAvailabilityEventArgs args) =>
            {
                QueueEvent(new ConnectionStateChangedEvent(args.Address, args.IsAvailable));
            };
            return result;
        }

        protected override bool BindHandler(BindEvent e)
        {
            var result = false;

            switch(e.Argument)
            {
                case IPEndPoint ep:
                    result = BindIPEndPoint(e.Action, ep);
                    break;
                case Network.Abstract.IConnector con:
                    result = BindConnector(e.Action, con);
                    break;
                case ServiceEndpointDescriptor desc:
                    result = BindServiceEndpointDescriptor(e.Action, desc);
                    break;
                case string str:
                    if(TryParseIPEndPoint(str, out var tep))
                    {
                        result = BindIPEndPoint(e.Action, tep);
                    }
                    break;
            }
            // Requests no local path handled fall back to the base handler, such as unparsed
            // strings, connectors with actions other than RouteInsert and non-Bind descriptors; an
            // IPEndPoint with an unsupported action throws instead.
            if(!result)
            {
                base.BindHandler(e);
            }
            return false;
        }

        protected override void OnEnterReady()
        {
            base.OnEnterReady();
            // Queues a start for every known listener; RawListener.Start ignores a listener that
            // is already started, so one started from BindListener is not started twice.
            foreach(var listener in _listeners.Values)
            {
                QueueEvent(new ListenerStartEvent(listener));
            }
        }
        protected override bool OnEnterStopping()
        {
            // Listeners are stopped first so no new clients are accepted, then the adapter's
            // connectors and those known to the connection manager are added to the disposal
            // context before the base stopping logic runs.
            using(var ctx = new DisposalContext(true))
            {
                foreach(var l in _listeners.Values)
                {
                    l.Stop();
                }
                ctx.AddDisposal(_connectors.Values);
                ctx.AddDisposal(CM.Connectors);
            }
            return base.OnEnterStopping();
        }
        private void ProcessListenerStart(ListenerStartEvent e)
        {
            // A listener that fails to start, for example on a port already in use, only produces
            // a warning; the adapter keeps processing other events.
            try
            {
                e.Listener.Start();
            }
            catch(Exception ex)
            {
                Warning(true, "W4061-09: listener [" + e.Listener?.ToString() + "] error: " + ex.Message, ex);
            }
        }
        private void ProcessListenerAccepted(ListenerAcceptedEvent e)
        {
            Accept(e.Listener, e.C);
        }
        private void ProcessConnectorListing(ConnectorListingEvent e)
        {
            // Copied to an array so the waiting caller does not see later changes to the
            // dictionary.
            e.Result = _connectors.Values.ToArray();
            e.Complete(null);
        }
        private void ProcessConnectionStateChanged(ConnectionStateChangedEvent e)
        {
            NRT.SetAdapterStatus(e.Address, e.IsAvailable);
        }

        public IEnumerable<RoutingRule> RoutingPull(DateTime notbefore)
        {
            // Only entries with a metric of zero or less are offered, and RoutingRuleCreate raises
            // each metric by one; a local entry with metric 0 is published as 1.
            return NRT.ReadEntries(notbefore, int.MaxValue, r => r.Metric <= 0).Select(RoutingRuleCreate);
        }
        public void RoutingPush(NetworkAddress address, RoutingRule[] routes)
        {
            // A positive metric adds a route to the destination through the sending adapter,
            // creating the entry if needed; a metric of zero or less marks that adapter
            // unavailable on an existing entry and creates nothing.
            foreach(var r in routes)
            {
                if(0 < r.Metric)
                {
                    var rar = new RemoteAdapterRoute(address, r.Metric);
                    var entry = NRT.GetEntry(r.Destination, true);
                    entry.AddRoute(rar);
                }
                else
                {
                    var entry = NRT.GetEntry(r.Destination, false);
                    entry?.SetAdapterStatus(address, false);
                }
            }
        }
        private RoutingRule RoutingRuleCreate(LogicalEntry e) => new RoutingRule()
        {
            Timestamp = e.LastModified,
            Destination = e.DestinationAddress,
            Metric = e.Metric + 1,
        };

        /// <summary>
        /// Subclasses can replace the listener and connector types; the raw flag becomes
        /// !IsProtected on the listener, and Accept passes IsProtected on as the secure flag of
        /// CreateIncomingConnector.
        /// </summary>
        protected virtual Listener CreateListener(IPEndPoint ep, bool raw)
        {
            return new RawListener(this, ep, raw);
        }
        protected virtual Network.Abstract.IConnector CreateOutgoingConnector(IPEndPoint ep)
        {
            return new RawOutgoingConnector(this, ep);
        }
        protected virtual Network.Abstract.IConnector CreateIncomingConnector(TcpClient c, bool secure)
        {
            // This adapter has no secure transport, so a client accepted on a non-raw listener
            // ends here, and Accept catches the exception and closes the client.
            if(secure) throw new NotSupportedException("E4867-09: adapter [" + this + "] does not provide secure connections.");
            return new RawIncomingConnector(this, c);
        }
        private void ConnectorInstall(string key, Func<Network.Abstract.IConnector> factory)
        {
            // An existing key makes the call a no-op and the factory is not invoked, so connecting
            // to the same endpoint twice keeps the first connector.
            if(!_connectors.ContainsKey(key))
            {
                var newcon = factory.Invoke();
                _connectors.Add(key, newcon);
                Trace(ShowConnection, "M4061-13: connector " + key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " [" + newcon + "] added, starting ...");
                // The handler is attached and the pending mark set before Start, so a state change
                // raised during Start finds both in place.
                newcon.StateChanged += OnConnectorStateChanged;
                ConnectorSetPending(newcon, true);
                newcon.Start();
            }
        }
        private void ConnectorSetPending(Network.Abstract.IConnector connector, bool ispending)
        {
            lock(_pendingconnectors)
            {
                if(ispending)
                {
                    _pendingconnectors.Add(connector);
                }
                else
                {
                    _pendingconnectors.Remove(connector);
                }
            }
        }

        private void OnConnectorStateChanged(object sender, EventArgs e)
        {
            if(sender is Network.Abstract.IConnector connector)
            {
                // Register is called on every state change, not only on the first.
                CM.Register(connector);
                // A closed connector leaves the pending set and the connector map, and is disposed
                // later on the deferred worker rather than inside its own state-changed callback.
                if(connector.IsClosed)
                {
                    ConnectorSetPending(connector, false);
                    if(connector.RemoteEP is IPEndPoint tep)
                    {
                        _connectors.Remove(GetEndPointKey(tep));
                    }
                    else
                    {
                        Warning("W4061-14: connector endpoint expected.");
                    }
                    DeferredCompletionWorker.Instance.QueueWork(() => connector.Dispose());
                }
                else if(connector.IsConnected)
                {
                    // This removal is done under the lock that ConnectorSetPending takes.
                    ConnectorSetPending(connector, false);
                }
            }
        }

        protected override IEnumerable<AdapterData> AdapterBindingQuery(BindScope scope)
        {
            // The connection manager's publication endpoints are appended to the bindings the base
            // class reports.
            var result = base.AdapterBindingQuery(scope).ToList();
            result.AddRange(CM.QueryPublicationEndpoints());
            return result;
        }
        protected sealed override IEnumerable<string> GetListenerEndpoints()
        {
            // Yields lazily, so the listener map is read when the caller enumerates, not when this
            // method is called.
            foreach(var listener in _listeners.Values)
            {
                yield return listener.URI;
            }
        }

        private bool BindIPEndPoint(BindAction action, IPEndPoint ep)
        {
            switch(action)
            {
                case BindAction.Bind:
                case BindAction.BindRaw:
                    // Bind and BindRaw both create a listener; only BindRaw makes it raw, that is,
                    // unprotected.
                    BindListener(ep, (BindAction.BindRaw == action));
                    break;
                case BindAction.Connect:
                    BindConnect(ep);
                    break;
                default: throw new NotSupportedException("E3924-04: network adapter action [" + action + "] was not supported for endpoint [" + ep + "].");
            }
            return true;
        }
        private bool BindConnector(BindAction action, Network.Abstract.IConnector connector)
        {
            var result = false;

            // Only RouteInsert is handled; any other action returns false so BindHandler passes
            // the request to the base.
            switch(action)
            {
                case BindAction.RouteInsert:
                    BindAdapterRouteInsert(connector);
                    result = true;
                    break;
            }
            return result;
        }
        private void BindAdapterRouteInsert(Network.Abstract.IConnector connector)
        {
            var ra = connector.RemoteAddress;
            // A connected peer is recorded as a route to its own address with metric 1.
            var rar = new RemoteAdapterRoute(ra, 1);
            var entry = NRT.GetEntry(ra, true);
            entry.AddRoute(rar);
        }
        private void BindListener(IPEndPoint ep, bool raw)
        {
            var key = "tcp:" + ep.ToString();
            if(!_listeners.ContainsKey(key))
            {
                var listener = CreateListener(ep, raw);
                _listeners.Add(key, listener);
                // Starting is queued rather than done here; a later start queued by OnEnterReady
                // is ignored once the listener runs.
                QueueEvent(new ListenerStartEvent(listener));
            }
        }
        private void BindConnect(IPEndPoint ep)
        {
            ConnectorInstall(GetEndPointKey(ep), () => CreateOutgoingConnector(ep));
        }
        private bool BindServiceEndpointDescriptor(BindAction action, ServiceEndpointDescriptor sep)
        {
            var result = false;
            // Each binding adds a route with metric 2 to the service address through that
            // binding's adapter, creating the entry when absent; actions other than Bind return
            // false.
            if(action == BindAction.Bind)
            {
                foreach(var ad in sep.Bindings)
                {
                    Network.Abstract.ILogicalRoute rar = new RemoteAdapterRoute(ad.AdapterAddress, 2);
                    NRT.GetEntry(sep.ServiceAddress, true).AddRoute(rar);
                }
                result = true;
            }
            return result;
        }

        private void Accept(Listener listener, TcpClient c)
        {
            try
            {
                // Incoming clients share one key space with outgoing connectors, so a client whose
                // remote endpoint already has a connector is closed instead of added.
                var key = "tcp:" + c.Client.RemoteEndPoint.ToString();
                if(_connectors.ContainsKey(key))
                {
                    c.Close();
                    return;
                }
                ConnectorInstall(key, () => CreateIncomingConnector(c, listener.IsProtected));
            }
            catch(Exception ex)
            {
                // Any failure, including the secure-connector exception, closes the client so its
                // socket is not left open.
                c.Close();
                Warning(true, "listener [" + listener?.ToString() + "] accept error: " + ex.Message, ex);
            }
        }
        private string GetEndPointKey(IPEndPoint ep) => "tcp:" + ep.ToString();
        private bool TryParseIPEndPoint(string argument, out IPEndPoint tep)
        {
            // The port follows the last colon, so an IPv6 address in brackets parses too.
            var sep = argument.LastIndexOf(':');
            // For "[::1]:8080" the split at the last colon gives "[::1]", trimmed to "::1", and
            // port 8080; a string with no colon or with the colon first fails, leaving tep null
            // and returning false.
            if(sep > 0 && IPAddress.TryParse(argument.Substring(0, sep).Trim('[', ']'), out var ip) && int.TryParse(argument.Substring(sep + 1), out var port))
            {
                tep = new IPEndPoint(ip, port);
            }
            else
            {
                tep = null;
            }
            return tep != null;
        }

        private abstract class ConnectorEvent : EventBase
        {
            public Network.Abstract.IConnector Connector { get; }
            public ConnectorEvent(Network.Abstract.IConnector connector)
            {
                Connector = connector;
            }
            public override string ToString() => GetType().Name + "(" + Connector.RemoteEP?.ToString() + ", " + Connector?.ToString() + ")";
        }
        private class ListenerStartEvent : EventBase
        {
            public Listener Listener { get; }
            public ListenerStartEvent(Listener listener)
            {
                Listener = listener;
            }
        }
        private class ListenerAcceptedEvent : EventBase
        {
            public TcpClient C { get; }
            public Listener Listener { get; }
            public ListenerAcceptedEvent(Listener listener, TcpClient client)
            {
                Listener = listener;
                C = client;
            }
        }
        private class ConnectionStateChangedEvent : EventBase
        {
            public NetworkAddress Address { get; }
            public bool IsAvailable { get; }
            public ConnectionStateChangedEvent(NetworkAddress address, bool isavailable)
            {
                Address = address;
                IsAvailable = isavailable;
            }
        }
        private class ConnectorListingEvent : WaitableEventBase
        {
            public Network.Abstract.IConnector[] Result;
        }

        protected abstract class Listener
        {
            public abstract bool IsProtected { get; }
            public LocalNetworkAdapter Parent { get; }
            public virtual string URI => null;
            public Listener(LocalNetworkAdapter parent)
            {
                Parent = parent;
                IsEnabled = true;
            }
            public bool IsEnabled { get; private set; }
            public abstract void Start();
            public abstract void Stop();
        }
        private class RawListener : Listener
        {
            public IPEndPoint EP { get; }
            public TcpListener L { get; }
            /// <summary>
            /// Only raw listeners are unprotected; every other RawListener reports itself as
            /// protected.
            /// </summary>
            public override bool IsProtected { get; }
            public override string URI => "tcp:" + EP?.ToString();
            private bool WasStarted { get; set; }

            public RawListener(LocalNetworkAdapter parent, IPEndPoint ep, bool raw)
                : base(parent)
            {
                EP = ep;
                L = new TcpListener(EP);
                IsProtected = !raw;
            }

            protected bool Verbose => false;

            public override string ToString() => GetType().Name + "(" + EP?.ToString() + ")";
            /// <summary>
            /// WasStarted turns repeated starts into no-ops, so both the bind path and OnEnterReady
            /// can queue a start for the same listener.
            /// </summary>
            public override void Start()
            {
                if(!WasStarted)
                {
                    L.Start();
                    WasStarted = true;
                    Parent.Trace(Verbose, "M3965-05: listener " + EP?.ToString() + " start ...");
                    AcceptStart();
                }
            }
            public override void Stop()
            {
                // TcpListener.Stop runs even when the listener was never started; the flag only
                // controls the trace and lets a later Start run again.
                L.Stop();
                if(WasStarted)
                {
                    WasStarted = false;
                    Parent.Trace(Verbose, "M4033-11: listener " + EP?.ToString() + " stopped.");
                }
            }
            private void AcceptStart()
            {
                // Begins one asynchronous accept; AcceptCompleted starts the next one, which keeps
                // the listener accepting in a chain.
                L.BeginAcceptTcpClient(AcceptCompleted, null);
            }

            private void AcceptCompleted(IAsyncResult ar)
            {
                try
                {
                    // The accepted client goes to the adapter's event queue, so the connector is
                    // created in ProcessListenerAccepted and not on this socket callback.
                    var tcpClient = L.EndAcceptTcpClient(ar);
                    Parent.QueueEvent(new ListenerAcceptedEvent(this, tcpClient));
                    // After another exception the next accept is started from the handler below
                    // while the listener is still started.
                    AcceptStart();
                }
                catch(ObjectDisposedException)
                {
                    // nop
                }
                catch(Exception ex)
                {
                    Log.CreateWarning().WithHeader("W4033-12: listener accept failed [" + ex.GetType().Name + "]:").WithExceptionData(ex).Submit();
                    try
                    {
                        // Only a listener still marked as started starts another accept; an
                        // InvalidOperationException from BeginAcceptTcpClient on a listener that
                        // is no longer running is ignored.
                        if(WasStarted)
                        {
                            AcceptStart();
                        }
                    }
                    catch(InvalidOperationException)
                    {
                        // nop
                    }
                }
            }
        }
    }
}
