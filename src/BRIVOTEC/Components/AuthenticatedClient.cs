/*
 * Network node that authenticates itself to a named service. Connect finds the service address by
 * ServiceName when none is set, sends the request built by CAM as a queued transaction and passes
 * the awaited reply back to CAM. Authentication requests from the peer are answered through the
 * same CAM and reported handled, and other requests go to the base node.
 */
using System;
using System.Threading.Tasks;
using BRIVOTEC.Network;
using BRIVOTEC.Components.Abstract;
using BRIVOTEC.Components.Security;

namespace BRIVOTEC.Components
{
    public abstract class AuthenticatedClient: UserNetworkNode, INetworkClientNode
    {
        private readonly Lazy<ClientAuthentication> _cam;

        public ClientAuthentication CAM => _cam.Value;

        /// <summary>
        /// Reports false while no service address is set; otherwise reads CAM, which creates the
        /// authentication object if it does not exist yet.
        /// </summary>
        public bool IsAuthenticated
            => ServiceAddress != null && CAM.IsAuthenticated(Address, ServiceAddress);

        public string ServiceName { get; set; }

        public AuthenticatedClient(INetworkAdapter adapter, NetworkAddress address = null)
            : base(adapter, address)
        {
            Tag = $"{Common.ObjectNumberFactory.GetNextID()}";
            // The factory runs once, on the first read of CAM; the default mode of Lazy makes that
            // first creation thread-safe.
            _cam = new Lazy<ClientAuthentication>(()=>new ClientAuthentication());
        }

        public virtual async Task Connect()
        {
            if(ServiceAddress == null)
            {
                if(ServiceName==null)
                {
                    // With no address and no name to look one up, there is nowhere to connect.
                    throw new ArgumentException("E5061-13: service name was not specified.");
                }

                await ServiceLookupAsync(ServiceName);
            }

            Message request = CAM.CreateRequest(this, ServiceAddress);
            TransactionEvent e = QueueEvent(new TransactionEvent(request));
            Message response = await e.Task;
            CAM.ReceiveResponse(this, response);
        }

        protected override bool OnRequestReceived(Message message)
        {
            if(message is Network.Logical.Messages.AuthenticationMessage auth)
            {
                Send(CAM.ReceiveRequest(auth));
                return true;
            }
            return base.OnRequestReceived(message);
        }
    }
}
