namespace BRIVOTEC.Consensus.Client.Operations
{
    using BRIVOTEC.Consensus.Client.Operations.Abstract;
    using BRIVOTEC.Consensus.Messages;
    using BRIVOTEC.Network;
    using BRIVOTEC.Network.Logical.Data;
    using BRIVOTEC.Network.Physical;
    using BRIVOTEC.Network.Physical.Serialization;
    using DRATAVEL.Data;
    using DRATAVEL.Serialization;
    using Common;
    using global::Serialization.OBTANOR;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// CUBE Status operation. 
    /// Query any CONTINGENT cluster Node for its operating status.
    /// Used to determine whether the distributed network is configured correctly.
    /// </summary>
    public class StatusOperation : Operation
    {
        /// <summary>
        /// One serializer instance is shared by all status operations.
        /// </summary>
        private static IS4450Serializer Serializer = new CUBE4450Serializer();

        /// <summary>
        /// The message type used for this operation.
        /// </summary>
        protected static MessageType MT = new MessageType((ushort)MessageKind.ClientStatus);

        /// <summary>
        /// An optional, specified list of actions for which status is requested.
        /// </summary>
        public List<string> Actions { get; set; }

        /// <summary>
        /// The addresses of nodes not heard from.
        /// </summary>
        protected HashSet<NetworkAddress> Pending { get; private set; }

        public List<StatusResponse> Responses { get; }

        /// <summary>
        /// The CUBE request the nodes' session service answers (head, manifest, subscribe, retain,
        /// pull); a StatusRequest for Actions where null.
        /// </summary>
        public object Request { get; set; }

        /// <summary>
        /// The nodes' answers to Request.
        /// </summary>
        public List<object> Results { get; }

        /// <summary>
        /// The last node's error; the operation fails with it when no node answered.
        /// </summary>
        private Exception _error;

        public NetworkAddress Destination { get; set; }

        public StatusOperation()
        {
            this.Responses = new List<StatusResponse>();
            this.Results = new List<object>();
        }

        protected bool ShowIO => false;

        /// <summary>
        /// Requests go out once, on the first transaction while the state is still initial; moving
        /// to the wait state first keeps later transactions from sending again.
        /// </summary>
        protected override void OnTransactBefore()
        {
            if(State is Operation.Initial)
            {
                SetState(new StatusWait());

                // A set destination asks only that node; otherwise every contingent node is asked.
                if(Destination != null)
                {
                    Pending = new HashSet<NetworkAddress>(new NetworkAddress[] {  Destination });
                }
                else
                {
                    Pending = new HashSet<NetworkAddress>(Context.ContingentNodes);
                }

                foreach (NetworkAddress node in Pending)
                {
                    Message status = CreateStatusRequest(node);
                    Send(status);
                }
            }
        }

        protected override void OnTransact(Message message)
        {
            if (message.IsResponse && message is RelayMessage response)
            {
                // Each response is handled on a worker task, so responses can be processed
                // concurrently.
                Task.Factory.StartNew(() => ReceiveStatusResponse(response));
            }
        }

        private Message CreateStatusRequest(NetworkAddress node)
        {
            RelayMessage msg = new RelayMessage(null);
            msg.Recipient = node;
            msg.Type = MT;

            object request = Request ?? new StatusRequest
            {
                Actions = Actions
            };

            Serializer.SerializeToStream(msg.Body, request);
            msg.Body.Flush();

            return msg;
        }

        private void ReceiveStatusResponse(RelayMessage response)
        {
            object content = null;
            Exception exp = null;
            try
            {
                // Both a host error indication and an unknown response are logged as warnings, not
                // thrown to the caller.
                content = Serializer.DeserializeFromStream<object>(response.Body);
                if (content is StatusResponse status) 
                {
                    lock (Pending) this.Responses.Add(status);
                }
                else if(content is ErrorIndication error)
                {
                    throw new ApplicationException("E4762-21: CUBE operation STATUS host error: " + error.ErrorMessage);
                }
                else if (Request != null)
                {
                    lock (Pending) this.Results.Add(content);
                }
                else
                {
                    throw new ApplicationException("E4763-22: CUBE operation STATUS host response [" + content + "] was not supported.");
                }
            }
            catch ( Exception e )
            {
                exp = e;
            }
            finally
            {
                if(exp != null)
                {
                    _error = exp;
                    Warning(true, "W4763-20: CUBE operation STATUS receive error:", exp);
                }
                else
                {
                    Trace(ShowIO, "M4762-19: CUBE operation STATUS ----> [" + content + "]", content.ToDebugString());
                }
            }

            // A node is removed from the pending set even when its response failed, so errors do
            // not stop completion. The operation ends once every node has answered, failed with
            // the last error where no node answered; a node that never answers leaves the
            // operation waiting. With an empty contingent node list nothing is sent and no
            // response ever arrives to finish it.
            lock (Pending)
            {
                if(Pending.Remove(response.Sender) && Pending.Count() == 0)
                {
                    SetState(Responses.Count == 0 && Results.Count == 0 && _error != null ? new Operation.Failed(_error) : new Operation.Succeeded());
                }
            }
        }

        private class StatusWait : Operation.StateBase
        {
            public StatusWait() { }
        }
    }


}
