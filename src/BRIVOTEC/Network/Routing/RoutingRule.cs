/*
 * A routing rule: a destination address with its metric, stamped with a timestamp.
 */
using System;
using BRIVOTEC.Security;
using BRIVOTEC.Network.Logical.Messages;

namespace BRIVOTEC.Network.Routing
{
  public class RoutingRule
  {
    public DateTime Timestamp;
    public NetworkAddress Destination;
    public Int32 Metric;

    public RoutingRule()
    {
    }
  }
}
