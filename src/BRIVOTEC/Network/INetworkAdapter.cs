/*
 * Contract for a network adapter: its connections, logical destinations and local address, with
 * routing-change and tick events. Bind takes an untyped argument and a BindAction that defaults to
 * Bind, so the same call also covers unbinding, connecting, publishing and route edits. Dispatch
 * sends a message with an optional source. GetAdapterBindings defaults to BindScope.Default, and
 * IsRouteAvailable checks one address.
 */
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Connections;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Sockets.Abstract;
using BRIVOTEC.Security.Abstract;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;

namespace BRIVOTEC.Network
{
    public interface INetworkAdapter: IDisposable, IServiceProvider
    {
        IEnumerable<IConnector> Connections { get; }
        IEnumerable<ILogicalDestination> Entries { get; }
        NetworkAddress LocalAddress { get; }
        string Tag { get; set; }

        event EventHandler RoutingChange;
        event EventHandler Tick;

        void Bind(object argument, BindAction action = BindAction.Bind);
        void Dispatch(Message message, object source = null);
        IEnumerable<AdapterData> GetAdapterBindings(BindScope scope = BindScope.Default);

        bool IsRouteAvailable(NetworkAddress address);
        void Start();
    }
}
