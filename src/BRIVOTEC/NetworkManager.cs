using System;
using System.Net;
using System.Threading.Tasks;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Sockets;
using Common;
using Common.Stateful;

namespace BRIVOTEC
{
    /// <summary>
    /// Creates local network adapters; one shared instance is exposed as Instance.
    /// </summary>
    public class NetworkManager : StatefulObject
    {
        public NetworkManager()
            : base()
        {
        }


        /// <summary>
        /// Creates a local network adapter bound to the loopback address on the default port and starts it.
        /// </summary>
        /// <param name="location">Not used.</param>
        /// <returns>A task that completes with the adapter when it reports a routing change.</returns>
        public Task<INetworkAdapter> GetAdapter(String location)
        {
            var signal = new TaskCompletionSource<INetworkAdapter>();

            IPEndPoint remote = new IPEndPoint(IPAddress.Parse("127.0.0.1"), NetworkDefaults.DefaultPortNumber);
            LocalNetworkAdapter adapter = new LocalNetworkAdapter();
            // Binds with a connect action to the loopback endpoint, so only a local peer on the
            // default port is reached.
            adapter.Bind(remote, Network.Logical.Data.BindAction.Connect);

            // SetResult throws if a second routing change arrives after the task is already
            // completed.
            adapter.RoutingChange += (sender, args) =>
            {
                Trace(true, LogSeverity.restraint, "M4867-08: routing change !!");

                signal.SetResult(adapter);
            };

            // The handler is attached before the adapter starts, so the first routing change
            // cannot be missed.
            adapter.Start();

            return signal.Task;
        }

        public static readonly NetworkManager Instance = new NetworkManager();
    }
}
