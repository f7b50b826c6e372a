/*
 * Holds the time a routing change was committed; ToString prints the ticks modulo 1000000000, the
 * low nine decimal digits.
 */
using System;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Routing
{
  internal class RoutingAck
  {
    public DateTime TimestampCommited;

    public RoutingAck()
    {
    }

    public override string ToString() => GetType().Name + "(" + TimestampCommited.Ticks % 1000000000 + ")";
  }
}
