/*
 * Routes a message to a registered node whose selector accepts it, and falls back to the inherited
 * resolver's Transact when none does. RegisterService adds, replaces or removes a node's entry: a
 * null selector means removal, or nothing at all for an unknown node. QueryService returns the
 * first match in dictionary enumeration order. Both methods take the same lock on the dictionary,
 * so registration and lookup can be called from different threads without corrupting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Services.Abstract;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Services
{
    internal class ServiceDispatcher : ServiceResolver, IServiceDispatcher
    {
        private class ServiceEntry
        {
            public INetworkNode Node { get; }
            public Func<Message, bool> Selector { get; }

            public ServiceEntry(INetworkNode node, Func<Message, bool> selector)
            {
                Node = node;
                Selector = selector;
            }
        }

        /// <summary>
        /// Keyed by node, so each node holds at most one selector at a time; registering a node
        /// again replaces its selector.
        /// </summary>
        private readonly Dictionary<INetworkNode, ServiceEntry> _services;

        public ServiceDispatcher(INetworkAdapter adapter)
            : base(adapter)
        {
            _services = new Dictionary<INetworkNode, ServiceEntry>();
        }

        public void RegisterService(INetworkNode node, Func<Message, bool> selector)
        {
            lock (_services)
            {
                // register service
                if (!_services.TryGetValue(node, out var se))
                {
                    if (selector != null)
                        _services.Add(node, new ServiceEntry(node, selector));
                }
                else
                {
                    if (selector != null)
                        _services[node] = new ServiceEntry(node, selector);
                    else
                        _services.Remove(node);
                }
            }
        }

        public INetworkNode QueryService(Message message)
        {
            lock (_services)
            {
                // Selectors run while the lock is held and while Values is being enumerated. An
                // exception thrown by a selector propagates out through Transact.
                return _services.Values
                    .Where(s => s.Selector(message))
                    .Select(s => s.Node)
                    .FirstOrDefault();
            }
        }

        public override IEnumerable<Message> Transact(Message message)
        {
            var node = QueryService(message);
            // A message accepted by a node goes only to that node's Transact and never reaches the
            // resolver's own handling.
            return node != null ?
                node.Transact(message)
                : base.Transact(message);
        }
    }
}
