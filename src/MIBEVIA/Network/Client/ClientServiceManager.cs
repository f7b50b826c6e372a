/*
 * Keeps one proxy for each remote service address of a client node and picks minter or validator
 * services from those proxies. RegisterEndpoints binds each endpoint on the node's adapter and
 * creates a proxy, which starts connecting in the background when it is first added. WaitReady
 * awaits the pending connects, or every proxy when reconnecting, then counts usable minters and
 * validators to decide whether scheme services are available. SelectMinter and SelectValidators
 * pick one connected proxy at random and wrap its address in a service proxy. The proxy map is the
 * shared state; every access locks on the dictionary and readers work on a snapshot array.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using DRATAVEL.Security;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MIBEVIA.Converters;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace MIBEVIA.Network.Client
{
    internal class ClientServiceManager :
        ISchemeService, IDisposable
    {
        public VxClientNode Node
        {
            get;
        }

        /// <summary>
        /// A fresh snapshot, taken under the map lock, of proxies reporting both IsMinter and
        /// IsConnected; it is rebuilt on every access.
        /// </summary>
        public IEnumerable<ClientServiceProxy> Minters => (
            GetProxies((p) => (p.IsMinter && p.IsConnected)));

        public IEnumerable<ClientServiceProxy> Validators => (
            GetProxies((p) => (p.IsValidator && p.IsConnected)));

        public ISchemeManager Scheme => Node.Scheme;

        /// <summary>
        /// Consensus and Manifest are not provided by this manager; reading either one throws.
        /// </summary>
        public IConsensusSystem Consensus => throw new NotSupportedException();

        public ISchemeManifest Manifest => throw new NotSupportedException();

        /// <summary>
        /// Keyed by service address, so registering the same address again reuses the existing
        /// proxy; the dictionary is also the lock object for all proxy access.
        /// </summary>
        private readonly Dictionary<NetworkAddress, ClientServiceProxy> _proxymap;
        private Random R
        { 
            get; 
        }

        public ClientServiceManager(VxClientNode node)
        {
            R = new Random();
            Node = (node ?? throw new ArgumentNullException(nameof(node)));
            _proxymap = new Dictionary<NetworkAddress, ClientServiceProxy>();
        }

        protected bool Verbose => (ClassTrace.IsTraceEnabled(typeof(Diagnostics.VxClientServiceTraceFlag)));

        public override string ToString() => (GetType().Name);

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Trace(true, LogSeverity.debug, message, data);
            }
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).
                    WithData(data).WithData(Log.GetStackTrace()).Submit();
            }
        }

        public string ToDebugString()
        {
            var result = new StringBuilder();

            lock (_proxymap)
            {
                // Score 0 (any other kind) sorts first, then minters (1), then validators (2).
                foreach (var proxy in _proxymap.Values.OrderBy((p) => GetProxyOrderingScore(p)))
                {
                    result.AppendFormat("D5061-23: {0,6} {1} {2,-16} {3,-16} {4} {5}",
                        "[" + proxy.ID.ToString() + "]",
                        proxy.ServiceAddress, proxy.DebugState, 
                        proxy.Kind,
                        (proxy.Credential?.KeyIdentifier == null) ? null : DigestFormatter.To20String(proxy.Credential.KeyIdentifier),
                        proxy.Credential?.DisplayName);
                    result.AppendLine();
                }
            }

            return (result.ToString());
        }

        /// <summary>
        /// The switch matches exact values, so a Kind with both the minter and validator bits set
        /// falls to the default and scores 0.
        /// </summary>
        private int GetProxyOrderingScore(ClientServiceProxy p)
        {
            switch (p.Kind)
            {
                case ServiceKind.minter:
                    return (1);

                case ServiceKind.validator:
                    return (2);

                default:
                    return (0);
            }
        }

        public void Dispose()
        {
            // The lock is released before the using block ends, so the context's own disposal runs
            // outside the lock.
            using (var disposal = new DisposalContext(true))
            {
                lock (_proxymap)
                {
                    disposal.AddDisposal(_proxymap.Values);
                    _proxymap.Clear();
                }
            }
        }

        public void RegisterEndpoints(IEnumerable<ServiceEndpointDescriptor> endpoints)
        {
            // Bind runs for every descriptor, even when its address already has a proxy; GetProxy
            // creates and connects a proxy only the first time an address is seen.
            foreach (var ed in endpoints)
            {
                // Register the PROXY and associated receiver/transceiver with the underlying client node...

                Node.Adapter.Bind(ed, BindAction.Bind);

                // Create the service PROXY for the received information...

                GetProxy(ed.ServiceAddress);
            }
        }

        public Task<IMinterService> SelectMinter()
        {
            IMinterService result;
            ClientServiceProxy proxy;
            var minters = Minters.Where((m) => m.IsConnected).ToArray();

            if (!minters.Any())
            {
                // The method is not async, so this exception reaches the caller directly rather
                // than through the returned task.
                throw new ApplicationException("E5073-22: VX minter service unavailable.");
            }

            // Next(0, n) returns 0 to n-1; with 3 connected minters, any of index 0, 1 or 2 can be
            // chosen.
            var selected = R.Next(0, minters.Length);
            proxy = minters[selected];

            Trace(Verbose, "M5078-03: using minter " + DigestFormatter.To20String(proxy.Credential.KeyIdentifier) + " ...");
            result = new Services.MinterProxy(this, proxy.ServiceAddress);
            return (Task.FromResult(result));
        }

        public Task<IValidatorService[]> SelectValidators()
        {
            var validators = Validators.Where((s) => s.IsConnected).ToArray();

            if (!validators.Any())
            {
                throw new ApplicationException("E5073-22: VX validator service unavailable.");
            }

            var selected = R.Next(0, validators.Length);
            var proxy = validators[selected];
            // Only one randomly chosen validator is returned, in a one-element array.
            var result = new ValidatorProxy(this, proxy.ServiceAddress);
            return Task.FromResult(new IValidatorService[] { result });
        }

        /// <summary>
        /// VxClientNode::lookupCredential
        /// </summary>
        public async Task<ICredential> CredentialLookup(CredentialData argument)
        {
            var keyid = SecurityConverter.GetKeyIdentifier(argument);
            var result = await Scheme.LookupCredential(keyid);
            return (result);
        }

        public async Task<ClientBindingStatus> WaitReady(bool reconnect = false)
        {
            Trace(Verbose, "M5068-09: waiting for scheme services ...");
            var result = new ClientBindingStatus();
            // With reconnect set, every proxy is reconnected; otherwise only proxies still
            // connecting are awaited, and those already connected or failed are left as they are.
            var pending = GetProxies((p) => reconnect || (p.IsConnecting)).ToArray();
            await Task.WhenAll(pending.Select((p) => p.Connect(reconnect)));
            result = GetBindingStatus();
            
            // Logged at warning severity when services are unavailable, and only when the trace
            // flag is enabled.
            Trace(Verbose, result.IsAvailable ? LogSeverity.debug : LogSeverity.warning,
                "M5061-24: client " + Node.Address?.ToString() + " scheme services " + 
                ((result.IsAvailable) ? "available" : "not available"), 
                ToDebugString(), ObjectDebugFormatter.ToDebugString(result));
            
            return (result);
        }

        private IEnumerable<ClientServiceProxy> GetProxies(Func<ClientServiceProxy, bool> filter)
        {
            ClientServiceProxy[] list;

            lock (_proxymap)
            {
                // ToArray runs the filter inside the lock, so callers iterate a copy after the
                // lock is released.
                list = _proxymap.Values.Where(filter).ToArray();
            }

            return (list);
        }

        private ClientServiceProxy GetProxy(NetworkAddress serviceaddress)
        {
            bool reconnect = false;
            ClientServiceProxy result;

            lock (_proxymap)
            {
                if (!_proxymap.TryGetValue(serviceaddress, out result))
                {
                    result = new ClientServiceProxy(Node, serviceaddress);
                    _proxymap.Add(serviceaddress, result);
                    reconnect = true;
                }
            }

            // Only a newly created proxy is connected; the call runs outside the lock and is not
            // awaited.
            if (reconnect)
            {
                result.Connect(false);
            }

            return (result);
        }

        private ClientBindingStatus GetBindingStatus()
        {
            ClientBindingStatus result = new ClientBindingStatus();

            lock (_proxymap)
            {
                foreach (var proxy in _proxymap.Values)
                {
                    // A proxy with an Error is counted as unavailable and not counted for either
                    // kind; connection state itself is not checked here.
                    if (proxy.Error != null)
                    {
                        result.UnavailableServices++;
                        continue;
                    }

                    // Kind is tested bit by bit, so a proxy with both bits set counts as both a
                    // minter and a validator.
                    if ((proxy.Kind & ServiceKind.validator) != 0)
                    {
                        result.NumberOfValidators++;
                    }

                    if ((proxy.Kind & ServiceKind.minter) != 0)
                    {
                        result.NumberOfMinters++;
                    }
                }
            }

            // At least one of each kind is needed; for example, 2 minters and 0 validators gives
            // IsAvailable false.
            result.IsAvailable = (0 < result.NumberOfMinters && 0 < result.NumberOfValidators);
            return (result);
        }
    }
}
