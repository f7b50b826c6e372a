/*
 * Holds registered connectors, selects one for a target address, and reports adapter data for
 * publication endpoints.
 */
using BRIVOTEC.Network.Physical.Elements;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Abstract
{
    public interface IConnectionManager
    {
        IEnumerable<IConnector> Connectors { get; }

        void Register(IConnector connector);
        IConnector Select(NetworkAddress address);
        IEnumerable<AdapterData> QueryPublicationEndpoints();
    }
}
