using System;
using System.IO;
using System.Threading.Tasks;
using BRIVOTEC.Components.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using Common;
using MIBEVIA.Messages;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Security;
using MIBEVIA.Serialization;
using Serialization.OBTANOR;

namespace MIBEVIA.Network.Abstract
{
    /// <summary>
    /// Network node that hosts one VX service: it reads each relayed request with the message
    /// serializer, answers it through <see cref="Transact"/> and relays the serialized response
    /// (an <see cref="ErrorIndication"/> when the request failed) back to the sender.
    /// </summary>
    public abstract class ServiceNode<T> : UserNetworkNode where T : class
    {
        private class ReplyEvent : EventBase
        {
            public RelayMessage Request { get; }
            public ServiceResponse Response { get; }

            public ReplyEvent(RelayMessage request, ServiceResponse response)
            {
                this.Request = request;
                this.Response = response;
            }
        }

        public abstract T Service { get; }

        public ICredential Credential { get; protected set; }

        private MessageSerializer Serializer { get; }

        protected ServiceNode(INetworkAdapter adapter, NetworkAddress address = null)
            : base(adapter, address)
        {
            this.Serializer = new MessageSerializer();
            base.AddHandler<ReplyEvent>(this.ProcessReply);
        }

        /// <summary>
        /// The answer to a status request; the derived node fills in its kind and credential.
        /// </summary>
        protected virtual ServiceStatusResponse GetServiceStatus()
        {
            return new ServiceStatusResponse();
        }

        /// <summary>
        /// Answers the requests every service node knows (the status request); derived nodes
        /// handle their own requests and pass the others here.
        /// </summary>
        protected virtual Task<ServiceResponse> Transact(ServiceRequest request)
        {
            switch (request)
            {
                case ServiceStatusRequest _:
                    return Task.FromResult<ServiceResponse>(this.GetServiceStatus());
                default:
                    throw new NotSupportedException("E5061-41: request [" + request + "] is not supported by " + this + ".");
            }
        }

        protected override bool OnRequestReceived(Message message)
        {
            if (!(message is RelayMessage relay))
                return base.OnRequestReceived(message);

            var input = new MemoryStream();
            relay.Body.CopyTo(input);
            input.Position = 0;

            this.TransactWork(relay, input);
            return true;
        }

        /// <summary>
        /// Runs the request off the event thread; the response is sent from the event thread.
        /// </summary>
        private async void TransactWork(RelayMessage relay, MemoryStream input)
        {
            ServiceResponse response;
            try
            {
                var request = this.Serializer.DeserializeFromStream<ServiceRequest>(input);
                this.Trace(this.ShowIO, LogSeverity.network, "R5061-42: VX service ----> " + request);
                response = await this.Transact(request);
            }
            catch (Exception x)
            {
                this.Warning(true, "W5061-43: VX service request failed: " + x.Message, x);
                response = new ErrorIndication { ErrorMessage = x.ToSummaryString() };
            }
            finally
            {
                input.Dispose();
            }
            this.QueueEvent(new ReplyEvent(relay, response));
        }

        private void ProcessReply(ReplyEvent e)
        {
            var output = new MemoryStream();
            this.Serializer.SerializeToStream(output, e.Response);
            var bytes = output.ToArray();

            var reply = RelayMessage.CreateResponse(e.Request);
            this.Trace(this.ShowIO, LogSeverity.network, "R5061-42: VX service <---- " + e.Response);
            this.Send(reply);
            reply.Body.Write(bytes, 0, bytes.Length);
            reply.Body.Flush();
        }
    }
}
