/*
 * Builds a connected client node for a scheme. It reads the manifest for the service name and
 * creates and starts an internet adapter when none is passed. Unless noconnect is set, it binds a
 * connect for each endpoint URI that converts and then waits up to 10 for an outbound connection.
 * It then wraps the adapter in a VxClientNode that disposes it on close, and races the node's
 * Connect against a 7000 ms delay.
 */
using Common;
using MIBEVIA.Converters;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MIBEVIA.Network
{
    public static class VxClientFactory
    {
        /// <summary>
        /// Read from the class trace setting on every access, so tracing can be switched on while
        /// the factory runs.
        /// </summary>
        public static bool Verbose => ClassTrace.IsTraceEnabled(typeof(VxClientFactory));

        static void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.Create(LogSeverity.network)
                    .WithHeader("[{0,-30}] {1}", nameof(VxClientFactory), message)
                    .WithData(data)
                    .Submit();
        }

        public static async Task<VxClientNode> CreateClient(ISchemeManager scheme, INetworkAdapter adapter = null, bool noconnect = false, bool nofailonwait = false)
        {
            int connectcount = 0;
            // Only an adapter created here is disposed when the connection wait fails; a caller's
            // adapter is left to the caller on that path.
            bool ownsadapter = false;
            var manifest = await scheme.GetManifest();

            var servicename = manifest.CubeNetServiceName;
            if (string.IsNullOrEmpty(servicename))
                throw new ArgumentException("E5066-15: CUBE.NET service-name required.");

            if (adapter == null)
            {
                adapter = new InternetNetworkAdapter();
                ownsadapter = true;
                adapter.Start();
            }

            if (noconnect == false)
            {
                Trace(Verbose, "M5067-05: using network address " + adapter.LocalAddress +" (client).");
                var connecturis = await scheme.GetEndpoints();
                foreach (var epuri in connecturis)
                {
                    // With nothrow, a URI that cannot be converted gives null and is skipped, so
                    // one bad endpoint does not stop the others from binding.
                    var ep = await NetworkConverter.ConvertEndpointURI(epuri, nothrow: true);
                    if (ep != null)
                    {
                        Trace(Verbose, "M5066-11: connecting to " + epuri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + ep + ") ...");
                        adapter.Bind(ep, BindAction.Connect);
                        connectcount++;
                    }
                }

                // No usable endpoints only logs a warning; the wait below then decides whether
                // creation fails.
                if (connectcount == 0)
                {
                    Log.Warning("E5066-16: MIBEVIA client CUBE network endpoints unavailable.");
                }

                try
                {
                    // wait for an outbound connection...
                    await adapter.WaitForConnections(10.0);
                }
                catch (Exception exc)
                {
                    // With nofailonwait set, a failed wait is swallowed and the node is built on
                    // an adapter that may have no connections.
                    if (nofailonwait == false)
                    {
                        if (ownsadapter)
                            (adapter as IDisposable)?.Dispose();
                        throw exc.PreserveStackTrace();
                    }
                    // else ignore, no connections.
                }
            }

            Trace(Verbose, "M5079-13: create client node ...");
            var result = new VxClientNode(scheme, adapter);
            // The node takes over disposal of the adapter from here on, including an adapter
            // passed in by the caller.
            result.DisposeAdapterOnClose = true;
            result.ServiceName = servicename;

            Trace(Verbose, "M5066-11: client " + result.Address + " connecting ...");

            {
                // initiate connection...
                var task = result.Connect();

                // Connect is raced against a 7000 ms delay. On timeout the node is disposed
                // before the timeout is reported.
                var completed = (await Task.WhenAny(Task.Delay(7000), task)) == task;
                // A Connect task that completed with a fault counts as completed here; that
                // error is rethrown by awaiting the task below, after the node is disposed.
                if (completed == false || task.Status != TaskStatus.RanToCompletion)
                {
                    (result as IDisposable)?.Dispose();
                    if (completed == false)
                        throw new ApplicationException("E5070-14: MIBEVIA client connection timeout.");
                }
                await task;
            }

            Trace(Verbose, "M5066-11: client [" + result + "] ready.");
            return result;
        }
    }
}
