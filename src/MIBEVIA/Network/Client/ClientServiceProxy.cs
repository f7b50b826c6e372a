using System;
using System.Threading;
using System.Threading.Tasks;
using BRIVOTEC.Network;
using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using MIBEVIA.Messages;
using MIBEVIA.Security;

namespace MIBEVIA.Network.Client
{
    /// <summary>
    /// The client's view of one scheme service: connecting asks the service for its status, and
    /// the credential it names (looked up at the scheme) tells what kind of service it is.
    /// </summary>
    internal class ClientServiceProxy : IDisposable
    {
        private static int _seed;
        private Task _connecting;
        private volatile string _state = "initial";

        public int ID { get; } = Interlocked.Increment(ref _seed);

        public VxClientNode Node { get; }

        public NetworkAddress ServiceAddress { get; }

        public ICredential Credential { get; private set; }

        public Exception Error { get; private set; }

        public ServiceKind Kind => Credential?.ServiceKind ?? default(ServiceKind);

        public bool IsMinter => (Kind & ServiceKind.minter) != 0;

        public bool IsValidator => (Kind & ServiceKind.validator) != 0;

        public bool IsConnecting => _state == "connecting";

        public bool IsConnected => _state == "connected";

        public string DebugState => _state;

        public ClientServiceProxy(VxClientNode node, NetworkAddress serviceaddress)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
            ServiceAddress = serviceaddress ?? throw new ArgumentNullException(nameof(serviceaddress));
        }

        /// <summary>
        /// Asks the service for its status; a connection in progress is shared unless reconnect is
        /// set.
        /// </summary>
        public Task Connect(bool reconnect)
        {
            lock (this)
            {
                if (_connecting == null || reconnect || _connecting.IsCompleted && !IsConnected)
                {
                    _state = "connecting";
                    _connecting = ConnectWork();
                }
                return _connecting;
            }
        }

        private async Task ConnectWork()
        {
            try
            {
                var status = await Node.Transact<ServiceStatusRequest, ServiceStatusResponse>(new ServiceStatusRequest(), ServiceAddress);
                var keyid = SecurityConverter.GetKeyIdentifier(status.Credential);
                Credential = await Node.Scheme.LookupCredential(keyid)
                    ?? throw new ApplicationException("E5061-40: VX service credential " + Common.DigestFormatter.To20String(keyid) + " is not known to the scheme.");
                Error = null;
                _state = "connected";
            }
            catch (Exception x)
            {
                Error = x;
                _state = "failed";
            }
        }

        public void Dispose()
        {
            _state = "disposed";
        }

        public override string ToString() => GetType().Name + "(" + ID + "," + ServiceAddress + "," + _state + ")";
    }
}
