/*
 * Serves and consumes record replication carried over relay messages. An incoming relay request's
 * body starts with a parameters frame. A pull reads records for a key and streams back a result
 * frame followed by the records. A push deserializes the records that follow the frame, writes
 * them, and streams back a count. Replies, relay responses or service-status responses, go to the
 * observer registered under the request's timestamp, and that entry is removed on first use.
 * Response bodies are filled on background tasks after the response message has been handed out,
 * so sending can begin before the body is complete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Replication;
using BRIVOTEC.Diagnostics;
using Serialization.OBTANOR;

namespace BRIVOTEC.Consensus.Replication
{
    internal class ReplicationService : StatefulObject, IReplicationService
    {
        /// <summary>
        /// Keyed by request timestamp, so each outstanding request needs a distinct timestamp;
        /// entries are removed when their response arrives or their observer is unregistered.
        /// </summary>
        private readonly Dictionary<DateTime, IReplicationObserver> _requestmap;
        /// <summary>
        /// Observer membership is separate from the request map: RegisterRequest does not require
        /// it, and UnRegisterObserver clears an observer's pending requests either way.
        /// </summary>
        private readonly HashSet<IReplicationObserver> _observers;
        /// <summary>
        /// Opens the certificates of the signature records the writer imports.
        /// </summary>
        private readonly DRATAVEL.Security.ClientCertificateManager _certificates = new DRATAVEL.Security.ClientCertificateManager { Protection = new DORLERIA.Security.PfxProtectionService() };
        /// <summary>
        /// Marks relay messages as replication traffic; CreateReplicationResponse builds an equal
        /// type from the same kind value instead of reusing this instance.
        /// </summary>
        public static readonly MessageType ReplicationMessageType = new MessageType((ushort)MessageKind.ReplicationMessage);
        /// <summary>
        /// Passed to every reader and writer created below; they receive the factory, not an open
        /// connection.
        /// </summary>
        protected Func<IDbConnection> ConnectionFactory { get; }

        /// <summary>
        /// Static and shared by all instances; it handles one record per call, so the number of
        /// records travels separately in the parameters or result frame.
        /// </summary>
        internal static IS4450Serializer Serializer { get; } = new CUBE4711ReplicationSerializer();

        public ReplicationService(Func<IDbConnection> factory)
        {
            ConnectionFactory = factory;
            _requestmap = new Dictionary<DateTime, IReplicationObserver>();
            _observers = new HashSet<IReplicationObserver>();
        }

        protected bool ShowReplication => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeReplicationTraceFlag));

        /// <summary>
        /// A false condition throws ApplicationException with the given message, or a generic one
        /// when none is given.
        /// </summary>
        private void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4755-13: CUBE replication CHECK assertion failed.");
            }
        }

        /// <summary>
        /// The body is left for the caller to fill; the receiving side's ReceiveReplicationRequest
        /// reads a parameters frame from it first.
        /// </summary>
        public static RelayMessage CreateReplicationRequest(NetworkAddress local, NetworkAddress remote)
        {
            return new RelayMessage(null)
            {
                Type = ReplicationMessageType, // special message
                Recipient = remote,
                Sender = local
            };
        }

        /// <summary>
        /// Swaps sender and recipient and copies the request's Timestamp into RequestTimestamp,
        /// which is the key that the requester's TryGetObserver looks up.
        /// </summary>
        public static RelayMessage CreateReplicationResponse(RelayMessage request)
        {
            return new RelayMessage(null)
            {
                Recipient = request.Sender,
                Sender = request.Recipient,
                Type = new MessageType((ushort)MessageKind.ReplicationMessage),  // special message
                RequestTimestamp = request.Timestamp
            };
        }

        public void RegisterRequest(Message message, IReplicationObserver observer)
        {
            // A default timestamp is replaced with a unique one so the request gets a map key.
            // Check runs afterwards, so a non-request message is stamped before the exception is
            // thrown.
            message.Timestamp = (message.Timestamp == default(DateTime)) ?
                UniqueTimeSource.GetUniqueTime() : message.Timestamp;

            Check(message.IsRequest);

            lock (_requestmap)
            {
                // Add throws if another outstanding request already uses this timestamp.
                _requestmap.Add(message.Timestamp, observer);
            }
        }

        /// <summary>
        /// Relay requests go to pull or push handling. Relay responses and service-status responses
        /// go to the registered observer. Anything else, including a service-status request, is
        /// warned about and answered with no messages. ReceivePullRequest and ReceivePushRequest
        /// are iterators, so their bodies run only when the caller enumerates the result, outside
        /// this try block.
        /// </summary>
        public IEnumerable<Message> ReceiveMessage(Message request)
        {
            try
            {
                if (request is RelayMessage relay)
                {
                    if (request.IsRequest)
                    {
                        return ReceiveReplicationRequest(relay);
                    }
                    else
                    {
                        return ReceiveReplicationResponse(relay);
                    }
                }
                else if (request is ServiceStatusMessage servicestatus)
                {
                    if (servicestatus.IsResponse)
                    {
                        return ReceiveServiceStatus(servicestatus);
                    }
                }
                Warning(true, $"W4768-02: CUBE replication message [{request}] not handled.");
                return new Message[0];
            }
            catch(Exception exc)
            {
                Log.CreateWarning().WithHeader("W4756-02: CUBE replication MESSAGE processing error: " 
                    + exc.Message).WithExceptionData(exc).WithFormattedData(request).Submit();
                throw;
            }
        }

        /// <summary>
        /// Returns null when no observer was registered for the timestamp. A request has one
        /// response, so the entry is removed when it is found.
        /// </summary>
        private IReplicationObserver TryGetObserver(DateTime timestamp)
        {
            IReplicationObserver observer;

            lock (_requestmap)
            {
                if (_requestmap.TryGetValue(timestamp, out observer))
                    _requestmap.Remove(timestamp);
            }

            return observer;
        }

        #region replication request

        /// <summary>
        /// After the checks, the parameters frame is read from the start of the body; for a push,
        /// the records follow it in the same body.
        /// </summary>
        public IEnumerable<Message> ReceiveReplicationRequest(RelayMessage request)
        {
            Check(request.IsRequest);
            Check(request.Body.CanRead);

            ConsensusReplicationParameters cp =
                ReplicationFrameSerializer.DeserializeParameters(request.Body);

            switch (cp.Action)
            {
                case ConsensusReplicationAction.Pull:
                    return ReceivePullRequest(request, cp);

                case ConsensusReplicationAction.Push:
                    return ReceivePushRequest(request, cp);

                default:
                    throw new NotSupportedException("E4755-08: " +
                        $"CUBE replication action {cp.Action} was not supported.");
            }
        }

        #region response

        /// <summary>
        /// A response whose timestamp matches no entry, or whose entry was already consumed or
        /// unregistered, is warned about and dropped.
        /// </summary>
        public IEnumerable<Message> ReceiveReplicationResponse(RelayMessage relay)
        {
            IReplicationObserver observer = TryGetObserver(relay.RequestTimestamp);
            if (observer != null)
            {
                return observer.ReceiveResponse(relay);
            }
            Warning(true, $"W4768-06: CUBE replication response [{relay}] was not used.");
            return new Message[0];
        }

        /// <summary>
        /// An unmatched status is dropped without a warning. A matched one consumes the entry, so a
        /// later relay response for the same timestamp finds no observer.
        /// </summary>
        private IEnumerable<Message> ReceiveServiceStatus(ServiceStatusMessage servicestatus)
        {
            IReplicationObserver observer = TryGetObserver(servicestatus.RequestTimestamp);
            if (observer != null)
            {
                observer.ReceiveServiceStatus(servicestatus);
            }
            return new Message[0];
        }

        #endregion

        #region push

        private IEnumerable<Message> ReceivePushRequest(RelayMessage request, ConsensusReplicationParameters cp)
        {
            RelayMessage response = CreateReplicationResponse(request);

            Trace(ShowReplication, "M4757-08: CUBE replication PUSH "
                + DigestFormatter.To7String(cp.ConsensusKey) +
                " ====> (" + request.Sender?.ToString() + ", " +
                cp.NumberOfRecords + ")", ObjectDebugFormatter.ToDebugString(cp));

            // The response is yielded at once with an empty body. The task reads the records from
            // the request body, writes them, and only after Write returns puts the result frame
            // into the response body and flushes it.
            Task.Factory.StartNew(() =>
            {
                ReplicationWriteParameters wp = new ReplicationWriteParameters();
                // This replaces the instance created just above; the records are imported and
                // counted back.
                wp = DeserializeFromStream(request.Body, cp.NumberOfRecords);

                GetReplicationWriter().Write(wp);

                ConsensusReplicationResult cr = new ConsensusReplicationResult();
                cr.ConsensusKey = cp.ConsensusKey;
                // Equals cp.NumberOfRecords when that is positive and 0 otherwise, because
                // DeserializeFromStream reads exactly that many records.
                cr.NumberOfRecords = wp.Records.Count;

                Trace(ShowReplication, "M4757-58: CUBE replication PUSH "
                    + DigestFormatter.To7String(cr.ConsensusKey) +
                    " <==== (" + request.Sender?.ToString() + ", " +
                    cr.NumberOfRecords + ")", ObjectDebugFormatter.ToDebugString(cr));

                ReplicationFrameSerializer.SerializeResult(cr, response.Body);
                response.Body.Flush();
            });

            yield return response;
        }

        #endregion

        #region pull

        /// <summary>
        /// The read runs synchronously on the first enumeration step, and the result takes its
        /// count and RID from the read, not from the request. Code after the yield runs only when
        /// the caller moves past the response, for example when a foreach ends its first pass. If
        /// the caller stops after the first element, the body task never starts.
        /// </summary>
        private IEnumerable<Message> ReceivePullRequest(RelayMessage request, ConsensusReplicationParameters cp)
        {
            ReplicationReadParameters rp = new ReplicationReadParameters();
            // Selects anchor entities for the consensus key within the RTS window and RID from the
            // parameters.
            rp.EntityKind = ReplicationEntityKind.Anchor;
            rp.EntityKey = cp.ConsensusKey;
            rp.RTSBefore = cp.RTSBefore;
            rp.RTSAfter = cp.RTSAfter;
            rp.RID = cp.RID;
            Trace(ShowReplication, $"M4756-08: CUBE replication PULL [{cp.RID}] receive request ...",
                ObjectDebugFormatter.ToDebugString(rp));
            ReplicationReadResult rr = GetReplicationReader().ReplicationRead(rp);

            RelayMessage response = CreateReplicationResponse(request);
            ConsensusReplicationResult cr = new ConsensusReplicationResult();
            cr.NumberOfRecords = rr.Records.Count;
            cr.RID = rr.RID;

            yield return response;

            Task.Factory.StartNew(() => SendResponseBody(response, cr, rr));
        }
        #endregion

        /// <summary>
        /// Body layout is the result frame followed by each record in read order; the receiver
        /// needs the frame's NumberOfRecords to know how many records to read.
        /// </summary>
        private void SendResponseBody(RelayMessage response, ConsensusReplicationResult cr,
            ReplicationReadResult rr)
        {
            RelayStream stream = response.Body;

            ReplicationFrameSerializer.SerializeResult(cr, stream);
            SerializeToStream(stream, rr);

            stream.Flush();
        }

        internal static void SerializeToStream(RelayStream body, ReplicationReadResult rr)
        {
            foreach (ReplicationRecord record in rr.Records)
            {
                Serializer.SerializeToStream(body, record);
            }
        }

        /// <summary>
        /// Example: a count of 3 reads three records. A count of 0 or less reads none, because the
        /// loop tests the value before decrementing and stops at the first value that is not
        /// positive.
        /// </summary>
        internal static ReplicationWriteParameters DeserializeFromStream(RelayStream body, int count)
        {
            ReplicationWriteParameters wp = new ReplicationWriteParameters();
            wp.Records = new List<ReplicationRecord>();
            // Reads the number of records the parameters announce (a relay body stays readable
            // past its end); none gives an empty list, not null.
            while (0 < count--)
            {
                ReplicationRecord record = Serializer.DeserializeFromStream<ReplicationRecord>(body);
                wp.Records.Add(record);
            }
            return wp;
        }

        #endregion

        #region IReplicationService interface

        /// <summary>
        /// Each call builds a new writer that shares this service's certificate manager and
        /// connection factory.
        /// </summary>
        public IReplicationWriter GetReplicationWriter()
        {
            return new CUBE4456ReplicationWriter(ConnectionFactory) { CertificateCache = _certificates };
        }

        /// <summary>
        /// Each call builds a new reader over the same connection factory.
        /// </summary>
        public IReplicationReader GetReplicationReader()
        {
            return new CUBE4456ReplicationReader(ConnectionFactory);
        }
        #endregion

        #region observers

        /// <summary>
        /// A second registration of the same observer has no effect.
        /// </summary>
        public void RegisterObserver(IReplicationObserver observer)
        {
            lock(_observers)
            {
                _observers.Add(observer);
            }
        }

        /// <summary>
        /// Removes every pending request that maps to this observer by reference, so late responses
        /// for those requests are warned about as unused. Keys are collected first because a
        /// Dictionary cannot be changed while it is enumerated. The two locks are taken one after
        /// the other and never nested.
        /// </summary>
        public void UnRegisterObserver(IReplicationObserver observer)
        {
            lock (_requestmap)
            {
                List<DateTime> keys = new List<DateTime>();
                foreach (KeyValuePair<DateTime, IReplicationObserver> entry in _requestmap)
                {
                    if (ReferenceEquals(entry.Value, observer))
                    {
                        keys.Add(entry.Key);
                    }
                }
                foreach (DateTime key in keys)
                {
                    _requestmap.Remove(key);
                }
            }
            lock(_observers)
            {
                // The trace fires only when this call removed the last observer, not when the set
                // was already empty.
                if (_observers.Remove(observer))
                {
                    if (_observers.Count == 0)
                    {
                        Trace(true, $"M4756-11: CUBE replication observers gone.");
                    }
                }
            }
        }
        #endregion
    }
}
