/*
 * Internal routing exchange: pull rules no earlier than a given time, and push rules for a remote
 * address.
 */
using BRIVOTEC.Network.Routing;
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Abstract
{
    interface INetworkAdapterRouting
    {
        IEnumerable<RoutingRule> RoutingPull(DateTime notbefore);
        void RoutingPush(NetworkAddress remoteaddress, RoutingRule[] routes);
    }
}
