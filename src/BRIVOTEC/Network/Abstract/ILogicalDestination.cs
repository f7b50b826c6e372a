/*
 * A destination address with all its logical routes, a best route, availability and expiry flags,
 * and a last-modified time.
 */
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Abstract
{
    public interface ILogicalDestination
    {
        IEnumerable<ILogicalRoute> AllRoutes { get; }
        ILogicalRoute BestRoute { get; }
        NetworkAddress DestinationAddress { get; }
        bool IsAvailable { get; }
        bool IsExpired { get; }
        DateTime LastModified { get; }
    }
}
