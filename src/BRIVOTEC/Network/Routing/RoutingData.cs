/*
 * One batch of routing rules plus a More flag, shown as "more" or "final"; ToString lists the
 * first and last rule timestamps (ticks modulo 1000000000) and the rule count.
 */
using System;
using System.Linq;

namespace BRIVOTEC.Network.Routing
{
  internal class RoutingData
  {
    public RoutingRule[] Rules;
    public Boolean More;

    public RoutingData()
    {
    }

    /// <summary>
    /// With Rules null, the null-conditional operators leave the timestamp and count parts of the
    /// text empty instead of throwing.
    /// </summary>
    public override string ToString() => GetType().Name + "(" + Rules?.FirstOrDefault()?.Timestamp.Ticks % 1000000000 + " .. " + Rules?.LastOrDefault()?.Timestamp.Ticks % 1000000000 + ", " + Rules?.Length + ", " + (More ? "more" : "final") + ")";
  }
}
