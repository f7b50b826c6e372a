using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using BRIVOTEC.Components.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;

namespace BRIVOTEC.Components.Abstract
{
    /// <summary>
    /// Base of the client and service nodes: a node bound to an adapter under its own address.
    /// Messages reach it on its event thread (OnTransact: requests to OnRequestReceived, responses
    /// to OnResponseReceived); it sends with Send, runs request/response transactions
    /// (TransactionEvent, TransactStream) and looks services up by name.
    /// </summary>
    public abstract class UserNetworkNode : StatefulObject, INetworkNode
    {
        private readonly Dictionary<DateTime, TransactionEvent> _transactions;
        private readonly Lazy<TimerScheduler> _timers;
        private bool _wasdisposed;

        public INetworkAdapter Adapter { get; }

        public NetworkAddress Address { get; }

        /// <summary>
        /// The service this node talks to; set by a lookup or given.
        /// </summary>
        public NetworkAddress ServiceAddress { get; set; }

        public string Tag { get; set; }

        /// <summary>
        /// The adapter is disposed with the node.
        /// </summary>
        public bool DisposeAdapterOnClose { get; set; }

        /// <summary>
        /// Timeouts of this node, keyed by name.
        /// </summary>
        protected TimerScheduler Timers => _timers.Value;

        public virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(BRIVOTEC.Diagnostics.NetworkAdapterIOTraceFlag));

        /// <summary>
        /// Without an address a new one is allocated; the node is bound to the adapter at once.
        /// </summary>
        protected UserNetworkNode(INetworkAdapter adapter, NetworkAddress address = null)
        {
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Address = address ?? NetworkAddressManager.AllocateAddress();
            _transactions = new Dictionary<DateTime, TransactionEvent>();
            _timers = new Lazy<TimerScheduler>(() => new TimerScheduler());
            AddHandler<ReceiveEvent>(ProcessReceive);
            AddHandler<TransactionEvent>(ProcessTransaction);
            AddHandler<RequestContinueEvent>(ProcessRequestContinue);
            Adapter.Bind(this, BindAction.Bind);
        }

        public override string ToString() => GetType().Name + (Tag == null ? null : "(" + Tag + ")");

        #region Messaging
        /// <summary>
        /// Runs the message on the node's event thread and gives back its output.
        /// </summary>
        public IEnumerable<Message> Transact(Message message)
        {
            Trace(ShowIO, "M5060-01: ----> " + message);
            var e = QueueEvent(new ReceiveEvent(message));
            return e.Task.Result;
        }

        /// <summary>
        /// Requests go to OnRequestReceived, responses to OnResponseReceived; nothing is returned.
        /// </summary>
        protected virtual IEnumerable<Message> OnTransact(Message message)
        {
            bool used = message.IsRequest ? OnRequestReceived(message) : OnResponseReceived(message);
            if (!used)
            {
                Warning(true, "W5060-02: node [" + this + "] did not use message [" + message + "].");
            }
            return Enumerable.Empty<Message>();
        }

        protected virtual bool OnRequestReceived(Message message) => false;

        /// <summary>
        /// Completes the transaction waiting for this response.
        /// </summary>
        protected virtual bool OnResponseReceived(Message message)
        {
            TransactionEvent e;
            lock (_transactions)
            {
                if (_transactions.TryGetValue(message.RequestTimestamp, out e))
                {
                    _transactions.Remove(message.RequestTimestamp);
                }
            }
            if (e != null)
            {
                e.Result = message;
                // Completed off the event thread, so the waiter's continuation never holds it.
                ThreadPool.QueueUserWorkItem(_ => e.Complete(null));
            }
            return e != null;
        }

        /// <summary>
        /// Fills in the sender and a timestamp where missing, and dispatches.
        /// </summary>
        public void Send(Message message)
        {
            if (message == null) return;
            message.Sender = message.Sender ?? Address;
            if (message.Timestamp == default(DateTime)) message.Timestamp = TimestampFactory.GetNextTimestamp();
            Trace(ShowIO, "M5060-03: <---- " + message);
            Adapter.Dispatch(message);
        }

        /// <summary>
        /// Sends the input as a relay to the service and gives the response's body.
        /// </summary>
        public async Task<Stream> TransactStream(Stream input, NetworkAddress serviceaddress = null)
        {
            var recipient = serviceaddress ?? ServiceAddress ?? throw new NetworkAddressRequiredException("E5060-04: service address required.");
            var request = new RelayMessage((RelayStream)null) { Sender = Address, Recipient = recipient };
            await input.CopyToAsync(request.Body);
            request.Body.Flush();
            var response = await QueueEvent(new TransactionEvent(request)).Task;
            switch (response)
            {
                case RelayMessage relay:
                    return relay.Body;
                case TransmissionStatusMessage status:
                    throw new TransmissionErrorException(status.StatusCode, "E5060-05: transmission to " + recipient + " failed: " + status.ReasonText);
                default:
                    throw new ProtocolErrorException("E5060-06: unexpected response [" + response + "].");
            }
        }
        #endregion

        #region Service lookup
        /// <summary>
        /// A lookup request to the adapter's resolver.
        /// </summary>
        protected NetworkStatusMessage CreateServiceLookupRequest(string servicename, int depth = 1)
        {
            var request = NetworkMessageFactory.CreateNetworkStatusRequest(this, Adapter.LocalAddress);
            request.Timestamp = TimestampFactory.GetNextTimestamp();
            return request.WithContent(NetworkMessageFactory.CreateServiceLookup(servicename, depth));
        }

        public async Task<ServiceLookupResult> ServiceLookup(ServiceLookupParameters parameters)
        {
            var request = CreateServiceLookupRequest(parameters.ServiceName, parameters.Depth);
            var response = await QueueEvent(new TransactionEvent(request)).Task;
            var element = (response as NetworkStatusMessage)?.Contents?.OfType<ServiceResolverElement>().FirstOrDefault();
            if (element == null)
            {
                throw new ServiceLookupException("E5060-07: service " + parameters.ServiceName.Quote() + " lookup failed [" + response + "].");
            }
            return new ServiceLookupResult { ServiceName = parameters.ServiceName, Endpoints = element.Endpoints ?? new List<ServiceEndpointDescriptor>() };
        }

        /// <summary>
        /// Looks the service up and takes its first endpoint as ServiceAddress.
        /// </summary>
        public async Task ServiceLookupAsync(string servicename)
        {
            var result = await ServiceLookup(new ServiceLookupParameters { ServiceName = servicename, Depth = 1 });
            var endpoint = result.Endpoints.FirstOrDefault() ?? throw new ServiceLookupException("E5060-08: service " + servicename.Quote() + " was not found.");
            ServiceAddress = endpoint.ServiceAddress;
        }

        /// <summary>
        /// Publishes (or revokes) this node under the service name at the adapter's resolver and
        /// waits for its answer.
        /// </summary>
        public async Task ServicePublishAsync(string servicename, bool revoke)
        {
            var request = NetworkMessageFactory.CreateNetworkStatusRequest(this, Adapter.LocalAddress);
            request.Timestamp = TimestampFactory.GetNextTimestamp();
            request = request.WithContent(NetworkMessageFactory.CreateServicePublication(Adapter, this, servicename, revoke));
            var response = await QueueEvent(new TransactionEvent(request)).Task;
            if (!(response is NetworkStatusMessage))
            {
                throw new ServicePublicationException("E5060-10: service " + servicename.Quote() + " publication failed [" + response + "].");
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Sends a request and completes with its response.
        /// </summary>
        protected class TransactionEvent : WaitableEventTaskBase<Message>
        {
            public Message Request { get; }

            public TransactionEvent(Message request)
            {
                Request = request ?? throw new ArgumentNullException(nameof(request));
            }
        }

        /// <summary>
        /// Requests held back (while authenticating) that are to run now.
        /// </summary>
        protected class RequestContinueEvent : EventBase
        {
            public IEnumerable<Message> Requests { get; }

            public RequestContinueEvent(IEnumerable<Message> requests)
            {
                Requests = requests?.ToList() ?? new List<Message>();
            }
        }

        private class ReceiveEvent : WaitableEventTaskBase<List<Message>>
        {
            public Message Message { get; }

            public ReceiveEvent(Message message)
            {
                Message = message;
            }
        }

        private void ProcessReceive(ReceiveEvent e)
        {
            try
            {
                e.Result = OnTransact(e.Message).ToList();
                e.Complete(null);
            }
            catch (Exception x)
            {
                Warning(true, "W5060-09: node [" + this + "] message [" + e.Message + "] failed: " + x.Message, x);
                e.Complete(x);
            }
        }

        private void ProcessTransaction(TransactionEvent e)
        {
            try
            {
                var request = e.Request;
                if (request.Timestamp == default(DateTime)) request.Timestamp = TimestampFactory.GetNextTimestamp();
                lock (_transactions)
                {
                    _transactions.Add(request.Timestamp, e);
                }
                Send(request);
            }
            catch (Exception x)
            {
                e.Complete(x);
            }
        }

        private void ProcessRequestContinue(RequestContinueEvent e)
        {
            foreach (var request in e.Requests)
            {
                foreach (var output in OnTransact(request))
                {
                    Send(output);
                }
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_wasdisposed)
            {
                _wasdisposed = true;
                Adapter.Bind(this, BindAction.Unbind);
                if (_timers.IsValueCreated) _timers.Value.Dispose();
                if (DisposeAdapterOnClose) Adapter.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
