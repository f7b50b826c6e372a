/*
 * Lets a caller check or wait on an adapter's outgoing connections. GetConnectionStatus takes a
 * snapshot of the connected, non-inbound connections, and WaitForConnections re-reads that
 * snapshot every 333 ms until a condition on it holds or the timeout ends, throwing if the
 * condition never held.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical;

namespace BRIVOTEC.Network
{
    public static class INetworkAdapterExtensions
    {
        public static async Task WaitForConnections(this INetworkAdapter adapter,
            double timeout = 10.0, Func<NetworkConnectionStatus, bool> condition = null)
        {
            var wasok = false;
            condition = condition ?? new Func<NetworkConnectionStatus, bool>((s) =>
                0 < s.ActiveConnections);
            // The timeout is in seconds, e.g. 10.0 gives a 10000 ms delay; at 0 the delay is
            // already complete, so the condition is never checked and the method throws.
            var wait = Task.Delay((int)(timeout * 1000.0));
            while (!wait.IsCompleted)
            {
                var constat = adapter.GetConnectionStatus();
                if (condition(constat))
                {
                    wasok = true;
                    break;
                }
                await Task.Delay(333);
            }
            if (!wasok)
                throw new ApplicationException(
                    "E5080-10: network connection unavailable.");
        }

        public static NetworkConnectionStatus GetConnectionStatus(this INetworkAdapter adapter)
        {
            var status = new NetworkConnectionStatus();
            // Sorting by endpoint text keeps ActiveEndpoints in a stable order between snapshots.
            var conns = adapter.Connections.Where(
                (c) => (c.IsConnected) && (!c.IsInbound)).OrderBy((c) => c.RemoteEP.ToString()).
                ToList();
            status.ActiveConnections = conns.Count();
            status.ActiveEndpoints = conns.Select(
                (c) => c.RemoteEP.ToString()).ToArray();
            return status;
        }
    }
}
