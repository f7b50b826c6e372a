/*
 * Route key: the metric padded to three digits, then the adapter address; for example, metric 7
 * gives "007:" followed by the address.
 */
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Abstract
{
    internal static class ILogicalRouteExtensions
    {
        public static string GetKey(
            this ILogicalRoute route)
        {
            return route.Metric.ToString("D3") +
                ":" + route.AdapterAddress;
        }
    }
}
