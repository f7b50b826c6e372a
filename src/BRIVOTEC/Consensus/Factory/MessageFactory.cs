using System.Linq;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Network;
using Common;
using BRIVOTEC.Network.Physical;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Factory
{
    /// <summary>
    /// A lightweight message factory useful for consensus action. To respond, send a request to the sender, and add the timestamp of the original
    /// message to <see cref="Message.RequestTimestamp"/> to the result member of the response message.
    /// </summary>
    /// <threadsafety>All methods are thread safe</threadsafety>
    internal class MessageFactory
    {
        /// <summary>
        /// Create a CONGREGATE message for a given TransferSet.
        /// </summary>
        /// <param name="ds">The distributed state to be used to create the message</param>
        /// <param name="direction">The cycle direction of the new message</param>
        /// <param name="cycle">The cycle used to send the message</param>
        /// <exception cref="InsufficientCandidatesException">Raised if the cycle is exhausted without finding an available candidate</exception>
        public static CongregateMessage CreateCongregate(IDistributedState ds, CongregationDirection direction, ICycle cycle)
        {
            // Steps around the cycle in the chosen direction until an available node is found.
            CongregateMessage cm = new CongregateMessage();

            // determine increment
            int start = (direction == CongregationDirection.Left ? -1 : +1);
            // Left starts at -1 and moves -1, -2, -3; right moves +1, +2, +3.
            int incr = start;

            NetworkAddress local = ds.Node.Address;
            Candidate candidate;

            for (; ; )
            {
                candidate = cycle.GetCandidate(local, incr);
                if (ds.CheckAvailable(candidate.Address))
                {
                    break;
                }
                else if (candidate.Address == local)
                {
                    // Coming back to the local address means every other node was tried and none
                    // was available.
                    throw new InsufficientCandidatesException("E3949-03: cycle exhausted.");
                }
                incr += start;
            }

            cm.Key = ds.Key;
            cm.Direction = direction;
            cm.Recipient = candidate.Address;
            cm.Sender = local;
            // Only the report summary is sent, not the full reports.
            cm.Reports = ds.Reports.Summary;
            cm.Tokens = ds.Tokens;
            cm.Routing = ds.Routing;
            cm.Waiters = ds.Waiters;

            return cm;
        }

        public static Message CreateQuery(INetworkNode sender, ConsensusKey key, NetworkAddress recipient)
        {
            return new QueryMessage
            {
                Key = key,
                Sender = sender.Address,
                Recipient = recipient
            };
        }

        /// <summary>
        /// Create a QUERYRESPONSE message for a QUERY message
        /// </summary>
        /// <param name="request">The request message</param>
        /// <param name="attachments">The results</param>
        public static QueryMessage CreateQueryResponse(QueryMessage request, System.Collections.Generic.IEnumerable<AttachResult> attachments)
        {
            // The reply takes a fresh timestamp and carries the query's timestamp in
            // RequestTimestamp so the querier can match it.
            return new QueryMessage
            {
                Timestamp = TimestampFactory.GetNextTimestamp(),
                RequestTimestamp = request.Timestamp,
                Sender = request.Recipient,
                Recipient = request.Sender,
                Key = request.Key,
                Attachments = (attachments == null || !attachments.Any())? null : attachments.ToList()
            };
        }

        /// <summary>
        /// Recipient may be null; attachments default to an empty array when none are passed.
        /// </summary>
        public static InsertRequest CreateInsertRequest(INetworkNode sender, ConsensusKey key, NetworkAddress recipient = null, params AttachParameters[] attachments)
        {
            InsertRequest imsg = new InsertRequest();
            imsg.Key = key;
            imsg.Sender = sender.Address;
            imsg.Routing = (sender as IConsensusNode)?.Routing;
            imsg.Recipient = recipient;
            imsg.Attachments = attachments;
            return imsg;
        }

        /// <summary>
        /// Creates a MASTER message that is used to inform a consensus node that it is either a owner or backup of a TransferSet
        /// </summary>
        /// <param name="ds">The distributed state of the sender</param>
        /// <param name="address">The address of the responsible node</param>
        /// <param name="masterlist">The master list to report</param>
        /// <param name="disposition">The disposition of the report</param>
        public static MasterMessage CreateMaster(IDistributedState ds, NetworkAddress address, MasterList masterlist, MasterDisposition disposition)
        {
            MasterMessage mm = new MasterMessage();

            mm.Sender = ds.Node.Address;
            mm.Recipient = address;
            mm.Key = ds.Key;
            mm.List = masterlist;
            mm.Disposition = disposition;
            // Uses the default DateTime when this node holds no token of its own.
            mm.LastModified = ds.GetOwnToken()?.LastModified ?? default(System.DateTime);

            return mm;
        }

        public static Message CreateFailureReport(INetworkNode sender, NetworkAddress recipient, FailureReasonCode code, string reasontext = null)
        {
            return new FailureMessage
            {
                Sender = sender.Address,
                Recipient = recipient,
                ReasonCode = code,
                ReasonText = reasontext,
            };
        }

        /// <summary>
        /// Create a message that reports the given certificates to the recipient.
        /// </summary>
        public static Message CreateCertificateMessage(INetworkNode sender, NetworkAddress recipient, System.Collections.Generic.IEnumerable<Security.Data.Certificate> certificates)
        {
            return new CertificateMessage
            {
                Sender = sender.Address,
                Recipient = recipient,
                Certificates = (certificates != null) ? certificates.ToArray() : null
            };
        }

        /// <summary>
        /// Constructs a response message given a request
        /// </summary>
        public static RelayMessage CreateResponse(RelayMessage input)
        {
            RelayMessage response = new RelayMessage(null);
            response.Sender = input.Recipient;
            response.Recipient = input.Sender;
            response.RequestTimestamp = input.Timestamp;
            return response;
        }
    }
}
