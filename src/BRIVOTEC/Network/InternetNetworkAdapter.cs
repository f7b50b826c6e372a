/*
 * Extends the local adapter with a service resolver that is built lazily on first use. A queued
 * event starts the resolver each time the adapter enters Ready, and GetService hands it out as
 * both catalog and dispatcher. Published URIs and IP endpoints are kept in a set that is merged
 * into the public endpoint list. Connectors switch to protected sockets whenever a Security object
 * is present; EnableSecurity is fixed at true, so only Security decides.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Common;
using Common.Stateful;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Services;
using BRIVOTEC.Network.Services.Abstract;
using BRIVOTEC.Network.Sockets;

namespace BRIVOTEC.Network
{
    /// <summary>
    /// An internet network adapter which listens or connects using tcp/ip.
    /// Additionally, it provides the service resolver and catalog.
    /// </summary>
    public class InternetNetworkAdapter : LocalNetworkAdapter
    {
        /// <summary>
        /// The resolver is created on first access through Resolver, which is triggered by
        /// GetService or by the start event.
        /// </summary>
        private readonly Lazy<ServiceResolver> _resolver;
        /// <summary>
        /// Published URIs; every read and write of this set locks the set itself.
        /// </summary>
        private readonly HashSet<string> _uris;

        public bool EnableSecurity => true;

        public ServiceResolver Resolver => _resolver.Value;

        public InternetNetworkAdapter()
        {
            _uris = new HashSet<string>();
            _resolver = new Lazy<ServiceResolver>(CreateServiceResolver);
            AddHandler<SR_Start>(ProcessResolverStart);
        }

        public override string ToString()
        {
            // The tag is appended only when set, e.g. "InternetAdapter(A)"; without a tag the text
            // is plain "InternetAdapter".
            return "InternetAdapter" + (Tag != null ? "(" + Tag + ")" : null);
        }

        private ServiceResolver CreateServiceResolver()
        {
            var resolver = new ServiceDispatcher(this);
            Trace(ShowConnection,
                "M4062-09: service resolver [" + resolver + "] created.");
            return resolver;
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Ready)
            {
                // Starting is queued rather than done inside the state transition, so it runs
                // later through the adapter's own event handling.
                QueueEvent(new SR_Start());
            }
        }
        private void ProcessResolverStart(SR_Start e)  // stateless
        {
            // Because the start event is queued, the adapter may have left Ready before it is
            // handled; in that case the resolver is not started.
            if (State is Ready) // i.e., we're not closed..
            {
                Resolver.Start();
            }
        }

        /// <summary>
        /// Asking for either interface forces the lazy resolver to be created.
        /// </summary>
        public override object GetService(Type stype)
        {
            if (stype == typeof(IServiceCatalog))
            {
                return Resolver.Catalog;
            }
            else if (stype == typeof(IServiceDispatcher))
            {
                return Resolver;
            }
            return base.GetService(stype);
        }

        /// <summary>
        /// Handles a binding request; publish bindings of URIs and endpoints
        /// are recorded as public endpoints of this adapter.
        /// </summary>
        /// <param name="e">The binding event</param>
        protected override bool BindHandler(BindEvent e)
        {
            var handled = default(bool);
            var result = default(bool);

            // Only publish bindings whose argument is a string or an IPEndPoint are handled here.
            // Other bindings, and a URI already in the set (HashSet.Add returns false), fall
            // through to the base handler, and the result of that call is returned.
            if( e.Action == BindAction.Publish)
            {
                if (e.Argument is string suri)
                    handled = BindPublishUri(suri);
                else if (e.Argument is IPEndPoint ep)
                    handled = BindPublishIPEndpoint(ep);
            }

            if(!handled)
                result = base.BindHandler(e);

            return result;
        }

        private bool BindPublishIPEndpoint(IPEndPoint ep)
        {
            return BindPublishUri("tcp:" + ep);
        }

        private bool BindPublishUri(string text)
        {
            var added = default(bool);

            lock (_uris)
            {
                added = _uris.Add(text);
                Trace(true, "U4030-05: adapter [" + this + "] public URI " +
                    text.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was added.");
            }
            return added;
        }

        protected override IEnumerable<string> GetPublicEndpoints()
        {
            // The base endpoints are copied into a new list and the URIs are appended under the
            // lock, so the caller gets a snapshot detached from the live set.
            var lumped = base.GetPublicEndpoints().ToList();
            lock (_uris)
            {
                lumped.AddRange(_uris);
            }
            return lumped;
        }

        protected override IConnector CreateIncomingConnector(TcpClient c, bool secure)
        {
            // A secure incoming connection needs a Security object; without one it is refused with
            // NotSupportedException instead of falling back to a plain connector.
            if (secure)
            {
                if (EnableSecurity && Security != null)
                {
                    return new ProtectedSocketConnector(this, Security, c);
                }
                throw new NotSupportedException(
                    "E4867-10: adapter security not enabled.");
            }
            return base.CreateIncomingConnector(c, secure);
        }

        protected override IConnector CreateOutgoingConnector(IPEndPoint ep)
        {
            // Outgoing connections are protected whenever Security is set, and use the plain base
            // connector otherwise.
            if (EnableSecurity && Security != null)
            {
                return new ProtectedSocketConnector(this, Security, ep);
            }
            else
            {
                return base.CreateOutgoingConnector(ep);
            }
        }

        /// <summary>
        /// An empty event whose only job is to trigger the resolver start through the event queue.
        /// </summary>
        private class SR_Start : EventBase // stateless resolver
        { }
    }
}
