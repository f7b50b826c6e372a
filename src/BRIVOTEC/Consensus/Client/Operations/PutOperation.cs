/*
 * Stores a content stream under the operation key in several steps, each started by a state
 * change. The mastered query first looks back for up to 10 locator attachments. If one is found,
 * only retention is updated; otherwise the quota service is asked for space equal to the content
 * length. Each promise names a provider, whose address becomes a destination, and once enough
 * destinations exist the content is sent to each candidate as a relay message tracked by its
 * timestamp. Responses complete their destinations on worker tasks. When all have completed
 * without error, the locators they returned are attached under the key on the first master member.
 */
namespace BRIVOTEC.Consensus.Client.Operations
{
    using BRIVOTEC.Consensus.Abstract;
    using BRIVOTEC.Consensus.Client.Operations.Abstract;
    using BRIVOTEC.Consensus.Data;
    using BRIVOTEC.Consensus.Messages;
    using BRIVOTEC.Network;
    using BRIVOTEC.Network.Logical.Data;
    using BRIVOTEC.Network.Physical;
    using BRIVOTEC.Network.Physical.Serialization;
    using BRIVOTEC.Security;
    using BRIVOTEC.Storage.Abstract;
    using BRIVOTEC.Storage.Data;
    using BRIVOTEC.Storage.Exceptions;
    using BRIVOTEC.Storage.Serialization;
    using DRATAVEL.Data;
    using Common;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// CUBE put operation.  Adds a new content to CUBE.
    /// </summary>
    public class PutOperation : MasteredOperation
    {
        /// <summary>
        /// Content Type handled here.
        /// </summary>
        public const string LocatorContentType = "locator-4077";

        /// <summary>
        /// Tracks one storage provider through the put: the quota promise that made it a candidate,
        /// the relay request sent to it, and the result or error of that transfer.
        /// </summary>
        protected class PutDestination
        {
            public BRIVOTEC.Network.NetworkAddress Address { get; }
            public QuotaPromise Promise;
            public Message Request;
            public EventHandler DataHandler;

            public Message Response;
            public PutRelayResult Result;
            /// <summary>
            /// The first locator the provider returned; null until a result is set, or when the
            /// result carries no locators.
            /// </summary>
            public IContentLocator Locator => this.Result?.Locators?.FirstOrDefault();
            public bool IsTransferCompleted { get; private set; }
            /// <summary>
            /// True whenever no error is recorded, including before SetComplete has been called, so
            /// read it together with IsTransferCompleted.
            /// </summary>
            public bool Successful => Error == null;
            public Exception Error { get; private set; }
            /// <summary>
            /// A destination is a candidate only between getting a promise and being sent a
            /// request, which keeps PutRequestInitiate from sending it the content a second time.
            /// </summary>
            public bool IsCandidate => Promise != null && Request == null;
            public PutDestination(NetworkAddress address)
            {
                Address = address;
            }

            /// <summary>
            /// Called once per matched response, with null on success; PutCompleteCheck waits until
            /// this flag is set on every destination that was sent a request.
            /// </summary>
            public void SetComplete(Exception error)
            {
                this.Error = error;
                IsTransferCompleted = true;
            }

            /// <summary>
            /// A later promise from the same provider replaces the earlier one, since destinations
            /// are keyed by address.
            /// </summary>
            public void AddPromise(QuotaPromise promise)
            {
                this.Promise = promise;
            }
        }



        /// <summary>
        /// The list of nodes to which this object might stored.
        /// </summary>
        private readonly List<IContentLocator> _locators;
        /// <summary>
        /// One destination per provider address, filled from quota promises and read again when the
        /// locators are collected.
        /// </summary>
        private readonly Dictionary<NetworkAddress, PutDestination> _destinations;
        /// <summary>
        /// Destinations that were sent a request, keyed by that request's timestamp so a response
        /// can be matched through its RequestTimestamp.
        /// </summary>
        private readonly Dictionary<DateTime, PutDestination> _cispend;

        protected IEnumerable<PutDestination> Candidates { get => _destinations.Values.Where(e=>e.IsCandidate); }

        /// <summary>
        /// A content source to be stored in CUBE.
        /// </summary>
        public Stream ContentSource { get; set; }

        /// <summary>
        /// The length of the content at the source.
        /// </summary>
        public long ContentLength => ContentSource?.Length ?? 0L;

        /// <summary>
        /// The number of destinations that must promise space and be sent the content; with 1, a
        /// single promise is enough.
        /// </summary>
        public int ContentRedundancy => 1;


        /// <summary>
        /// Construct a CUBE put operation.
        /// </summary>
        /// <param name="key">CC key for this operation only.</param>
        public PutOperation(ConsensusKey key)
            : base(key)
        {
            this._cispend = new Dictionary<DateTime, PutDestination>();
            this._destinations = new Dictionary<NetworkAddress, PutDestination>();

            this._locators = new List<IContentLocator>();
        }

        /// <summary>
        /// These four states carry no data; EnterState and OnTransact choose the work by the
        /// state's type alone.
        /// </summary>
        private class QuotaInquiry : Operation.StateBase
        {
            public QuotaInquiry() { }
        }

        private class SendContent : Operation.StateBase
        {
            public SendContent() { }
        }

        private class RetentionUpdate : Operation.StateBase
        {
            public RetentionUpdate() { }
        }

        private class LocatorPush : Operation.StateBase
        {
            public LocatorPush() { }
        }


        /// <summary>
        /// Entering a state starts its step: quota inquiry, content send, retention update or
        /// locator push; a failed state only logs a warning with its error.
        /// </summary>
        protected override void EnterState(Operation.StateBase sold, Operation.StateBase snew)
        {
            base.EnterState(sold, snew);

            if (snew is QuotaInquiry)
            {
                SendQuotaInquiry();
            }

            if (snew is SendContent)
            {
                PutRequestInitiate();
            }
            else if (snew is RetentionUpdate)
            {
                RetentionUpdateBegin();
            }
            else if (snew is LocatorPush)
            {
                LocatorPushBegin();
            }
            else if (snew is Operation.Failed failed)
            {
                Warning(true, "W4077-12: operation failed: " + failed.Error.Message, failed.Error);
            }
        }

        /// <summary>
        /// Only a response of the kind the current state waits for is handled here; any other
        /// message, including one arriving after the state has moved on, goes to the base
        /// operation.
        /// </summary>
        protected override void OnTransact(Message input)
        {
            if (State is QuotaInquiry && input is QuotaControlMessage inquiryResponse && inquiryResponse.IsResponse)
            {
                QuotaResponseReceive(inquiryResponse);
            }
            else if (State is SendContent && input is RelayMessage relayResponse && relayResponse.IsResponse)
            {
                PutResponseReceive(relayResponse);
            }
            else if (State is LocatorPush && input is AttachMessage locatorPushResponse && locatorPushResponse.IsResponse)
            {
                LocatorPushComplete(locatorPushResponse);
            }
            else
            {
                base.OnTransact(input);
            }
        }

        /// <summary>
        /// Asks for the latest locator attachments, newest first, at most 10, so OnQueryComplete
        /// can tell whether the key already holds content.
        /// </summary>
        protected override QueryMessage CreateQuery()
        {
            QueryParameters parameters = new QueryParameters
            {
                ContentType = LocatorContentType,
                Direction = QueryDirection.Backward,
                Fetch = 10
            };

            QueryMessage query = base.CreateQuery();
            query.Parameters = parameters;

            return query;
        }

        protected override void OnQueryComplete(MasteredOperation.Mastered mastered, QueryMessage queryresponse)
        {
            // Content whose locator is already stored is not sent again; only its retention step
            // runs.
            if (!CheckExisting(queryresponse))
            {
                Trace(ShowVerbose, "M4753-09: CUBE operation PUT content NOT found ... ");

                SetState(new QuotaInquiry());
            }
            else
            {
                Trace(ShowVerbose, "M4753-10: CUBE operation PUT updating retentions ... ");

                SetState(new RetentionUpdate());
            }
        }

        /// <summary>
        /// Returns the destination for an address, creating and adding it on first use so each
        /// address maps to exactly one entry.
        /// </summary>
        private PutDestination GetDestination(NetworkAddress address)
        {
            if(!_destinations.TryGetValue(address, out PutDestination destination))
            {
                destination = new PutDestination(address);
                _destinations.Add(address, destination);
            }
            return destination;
        }

        /// <summary>
        /// Send out a quota inquiry
        /// </summary>
        private void SendQuotaInquiry()
        {
            // The inquiry asks for as many bytes as the source stream is long, or 0 when no source
            // is set.
            QuotaControlMessage inquiry = new QuotaControlMessage
            {
                Action = QuotaInquiryAction.QuotaAcquire,
                BytesAffected = this.ContentLength
            };
            Send(inquiry);
        }

        /// <summary>
        /// A response from a quota inquiry has been received, so extract the collection of promises, and 
        /// if they are sufficient, send the content to the storage service.
        /// </summary>
        /// <param name="quotaresponse">The quota service response.</param>
        private void QuotaResponseReceive(QuotaControlMessage quotaresponse)
        {
            IEnumerable<QuotaPromise> promises = this.CheckPromises(quotaresponse.Promises);
            // When the promises are not enough, the state is not changed here.
            if (this.QuotaPromiseAccept(promises))
            {
                SetState(new SendContent());
            }
        }

        /// <summary>
        /// Process the collection of promises and determine if they are acceptable
        /// </summary>
        private bool QuotaPromiseAccept(IEnumerable<QuotaPromise> promises)
        {
            foreach (QuotaPromise promise in promises)
            {
                // Every promise is registered with the quota manager before its provider becomes a
                // destination.
                Context.QuotaManager.Register(promise);
                this.GetDestination(promise.Provider.ServiceAddress).AddPromise(promise);
            }

            // Counts distinct provider addresses, not promises: two promises from one provider
            // give one destination, so with a redundancy of 2 they would not be accepted.
            return ContentRedundancy <= _destinations.Count;
        }

        private void PutRequestInitiate()
        {
            int putcount = 0;
            int minumumPuts = this.ContentRedundancy;

            // Send it to each destination.
            IEnumerable<PutDestination> destinations = _destinations.Values.Where(e=>e.IsCandidate);
            // The source is read once into memory so each destination can be given its own
            // read-only stream over the same bytes.
            byte[] contentBytes;
            using (MemoryStream buffer = new MemoryStream())
            {
                this.ContentSource.CopyTo(buffer);
                contentBytes = buffer.ToArray();
            }
            foreach (PutDestination desto in destinations)
            {
                RelayMessage putmsg = new RelayMessage(null);
                putmsg.Type = new MessageType((ushort)MessageKind.StorageMessage);
                // The timestamp serves as the request's identity: it keys _cispend and is matched
                // against the response's RequestTimestamp.
                putmsg.Timestamp = TimestampFactory.GetNextTimestamp();

                PutRelayParameters parameters = new PutRelayParameters
                {
                    ContentKey = Key.Bytes,
                    ContentLength = this.ContentLength
                };

                // Setting Request removes the destination from the candidates, and its entry in
                // _cispend makes PutCompleteCheck wait for its response.
                desto.Request = putmsg;
                _cispend.Add(putmsg.Timestamp, desto);

                StorageCommandSerializer s = new StorageCommandSerializer();
                // The put parameters are written to the body first, so the content copied in
                // afterwards follows them in the same stream.
                s.SerializeParameters(putmsg.Body, parameters);

                Trace(false, "<~~~~ M4079-12: CIS-PUT request " + this.ContentSource.Length + " bytes:\n" + parameters.ToDebugString());

                // The copy runs asynchronously into the body, and the body is flushed when the
                // copy ends whether or not it failed; each destination copies from its own
                // stream over the content read once from ContentSource.
                CopyStreamAsync copy = new CopyStreamAsync(new MemoryStream(contentBytes, false), putmsg.Body);
                copy.WhenCompleted(error =>
                {
                    if (error == null)
                    {
                        Trace(false, "===== M4079-04: CIS-PUT completed.");
                    }
                    else
                    {
                        Warning(true, "===== W4079-03: CIS-PUT failed [" + error.GetType().Name + "]: " + error.Message, error);
                    }

                    putmsg.Body.Flush();
                });
                copy.Start();

                // The message is sent while the asynchronous copy may still be filling its body.
                Send(putmsg);
                putcount++;
            }
            // With a redundancy of 1 this fails only when no candidate destination was found, so
            // nothing was sent.
            if (putcount < minumumPuts)
            {
                SetState(new Operation.Failed("E4077-10: insufficient storage promises."));
            }
        }

        private void PutResponseReceive(RelayMessage response)
        {
            // The response body is read on a worker task, so this handler returns as soon as the
            // task is started.
            Task.Factory.StartNew(() => PutResponseReceiveBody(response));
        }

        private void PutResponseReceiveBody(RelayMessage response)
        {
            // CallEnter and CallExit bracket the work on the worker task; CallExit runs in finally
            // on every path.
            Operation.CallContext context = CallEnter(false, nameof(PutResponseReceiveBody));

            PutDestination desto = null;
            StorageActionResult result;
            Exception exp = null;
            try
            {
                // A response is matched to its destination by the timestamp of the request it
                // answers; an unmatched one is only logged and completes no destination.
                if (this._cispend.TryGetValue(response.RequestTimestamp, out desto))
                {
                    StorageCommandSerializer sercmd = new StorageCommandSerializer();
                    result = sercmd.DeserializeResult(response.Body);
                    Trace(false, "M4751-08: CUBE operation PUT storage result:", result.ToDebugString());

                    // confirm success
                    if ((desto.Result = result as PutRelayResult) == null)
                    {
                        throw new UnexpectedResultException("E4081-05: unexpected result [" + result + "] in PUT response.");
                    }
                    // A PutRelayResult with any status other than Success becomes an exception,
                    // wrapping the provider's error message when one was given.
                    if (desto.Result.Status != RelayStatus.Success)
                    {
                        Exception srcexp = null;
                        string errmsg;
                        if ((errmsg = desto.Result.ErrorMessage) != null)
                        {
                            srcexp = new ApplicationException(errmsg);
                        }
                        throw new UnsuccessfulResultException("E4081-06: PUT operation transfer to " + desto.Address + " failed:", srcexp);
                    }
                }
                else
                {
                    Warning(true, "W4080-01: CIS-PUT response [" + response + "] was not matched with a request.");
                }
            }
            catch (Exception e)
            {
                // The recorded error becomes the destination's error and, later, part of the
                // aggregate failure.
                exp = e.PruneToSignificant();
                Warning(true, "W4078-07: PUT response processing error: " + e.Message, e);
            }
            finally
            {
                // Completing in finally makes every matched response, failed or not, count toward
                // completion; the check also runs after an unmatched response.
                desto?.SetComplete(exp);
                this.PutCompleteCheck();
                CallExit(context);
            }
        }

        /// <summary>
        /// Runs after each response. Only the call that finds every sent request completed moves
        /// the state: to a failure holding all recorded errors, or on to the locator push. For
        /// example, with three requests and one failure, the third completion sets Failed with a
        /// one-error AggregateException.
        /// </summary>
        private void PutCompleteCheck()
        {
            bool complete = false;
            if (this._cispend.All(e => e.Value.IsTransferCompleted))
            {
                complete |= true;
                List<Exception> exp = this._cispend.Select(e => e.Value.Error).OfType<Exception>().ToList();
                if (exp.Any())
                {
                    SetState(new Operation.Failed(new AggregateException(exp)));
                }
                else
                {
                    SetState(new LocatorPush());
                }
            }
            else
            {
                //  end this thread.
            }
        }

        /// <summary>
        /// Moves straight to Succeeded without sending a request.
        /// </summary>
        private void RetentionUpdateBegin()
        {
            Common.Log.Restraint("R4753-10: TODO: @RetentionUpdateBegin: send request");
            SetState(new Succeeded());
        }

        /// <summary>
        /// Collects the first locator from each destination's result and skips destinations without
        /// one, such as those never sent a request or whose response was not a PutRelayResult.
        /// </summary>
        private ContentLocatorCollection CreateLocatorCollection()
        {
            ContentLocatorCollection locators = new ContentLocatorCollection
            {
                Elements = _destinations.Values.Select(e=>e.Locator).OfType<IContentLocator>().ToList()
            };
            return locators;
        }

        /// <summary>
        /// Process the attach as a read-modify-write of the attached locator collection.  This
        /// allows it to find any existing and match its index.  In the case of a new attachment
        /// the read (query) fails, so an index of '$' can be selected.
        /// </summary>
        private void LocatorPushBegin()
        {
            // Any failure while building or sending the attach sets the Failed state instead of
            // leaving this method.
            try
            {
                {
                    byte[] content;
                    ContentLocatorCollection locators = CreateLocatorCollection();
                    ContentLocatorSerializer serializer = new ContentLocatorSerializer();
                    content = serializer.Serialize(locators);

                    AttachParameters attachment = new AttachParameters
                    {
                        ActionCode = AttachAction.Attach,
                        ContentType = LocatorContentType,
                        Content = content,
                        Index = "$"
                    };

                    // The attach goes to the first member of the master list, from this node's
                    // address, under the same key the put used.
                    AttachMessage attach = new AttachMessage
                    {
                        Recipient = MasterList.Members.First(),
                        Sender = Context.Address,
                        Key = this.Key,
                        Radicals = new List<AttachParameters> { attachment }
                    };

                    Send(attach);
                }
            }
            catch (Exception e)
            {
                SetState(new Operation.Failed(e));
            }
        }

        private void LocatorPushComplete(AttachMessage attach)
        {
            // Exactly one attach result is expected; a failed one raises an exception instead of
            // setting a failed state.
            AttachResult result = attach.Results.TheOneAndOnly();
            if (result.Disposition == AttachDisposition.Failed)
            {
                throw new ApplicationException("E4753-04: CUBE operation PUT locator ATTACH error: " + result.ErrorMessage);
            }

            SetState(new Succeeded());
        }

        /// <summary>
        /// Searches the query's attachments for the first locator that can be extracted; a null
        /// response counts as having no attachments.
        /// </summary>
        private bool CheckExisting(QueryMessage response)
        {
            bool found = false;
            foreach (AttachResult radical in response?.Attachments ?? NoAttachments)
            {
                switch (radical.ContentType)
                {
                    // Only the locator type is recognized; an attachment that fails extraction or
                    // has another type is logged as a warning, and the search goes on.
                    case PutOperation.LocatorContentType:
                        IContentLocator locator = ExtractContentLocator(radical);
                        if (locator != null)
                        {
                            _locators.Add(locator);
                            found = true;
                        }
                        else
                        {
                            Warning(true, "W4753-06: CUBE operation PUT locator attachment was not extracted.");
                        }

                        break;

                    default:
                        Warning(true, "W4077-06: CUBE operation PUT locator attachment type " + radical.ContentType.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                        break;
                }
                // The search stops at the first extracted locator, so _locators gains at most one
                // entry per call.
                if (found)
                {
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// A null promise collection becomes an empty one, so the acceptance loop registers nothing
        /// and the count check alone decides.
        /// </summary>
        private IEnumerable<QuotaPromise> CheckPromises(IEnumerable<QuotaPromise> promises)
        {
            promises = promises ?? new QuotaPromise[] { };
            return promises;
        }
    }
}
