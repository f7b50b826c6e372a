/*
 * Describes the route to a remote node by its adapter address and a metric, both fixed in the
 * constructor; ToString shows only the address.
 */
using System;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Routing
{
  /// <summary>
  /// The route to a remote node.
  /// </summary>
  internal class RemoteAdapterRoute : ILogicalRoute
  {
    public NetworkAddress AdapterAddress { get; }

    public Int32 Metric { get; }

    public RemoteAdapterRoute(NetworkAddress remoteaddress, Int32 metric)
    {
      Metric = metric;
      AdapterAddress = remoteaddress;
    }

    public override String ToString() => GetType().Name + "(" + AdapterAddress + ")";
  }
}
