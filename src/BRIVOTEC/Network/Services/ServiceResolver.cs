/*
 * Answers service resolver requests. Each incoming NetworkStatusMessage request is split into its
 * ServiceResolverElement items, and each item is queued as an ElementContext and handled as a
 * publication, revocation or lookup against the local catalog. When the request's context
 * completes, it is queued so that its response is dispatched. Publications and revocations can be
 * forwarded to adapters named in the catalog result, and lookups to every bound remote adapter.
 * Each forward is recorded in a pending table under its transaction key, and a reply with the same
 * recipient and request timestamp completes it and removes it.
 */
using BRIVOTEC.Network.Services.Abstract;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using Common;
using System;
using System.Linq;
using System.Collections.Generic;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver;
using BRIVOTEC.Network.Services.Resolver.Contexts;
using BRIVOTEC.Network.Services.Resolver.Abstract;
using BRIVOTEC.Network.Diagnostics;
using BRIVOTEC.Diagnostics;

namespace BRIVOTEC.Network.Services
{
    public class ServiceResolver : NetworkServiceBase
    {
        public IServiceCatalog Catalog { get; }
        /// <summary>
        /// Holds forwards awaiting a reply, keyed by TransactionKey. An entry is added just before
        /// its message is dispatched and removed when a response or transmission status with the
        /// same key arrives.
        /// </summary>
        private readonly Dictionary<string, ForwardContext> _forwardpending;

        public ServiceResolver(INetworkAdapter adapter)
            : base(adapter)
        {
            Catalog = new ServiceCatalog(Adapter) { Label = Address };
            _forwardpending = new Dictionary<string, ForwardContext>();

            // event queuing
            AddHandler<ElementContext>(ProcessElement);
            AddHandler<ForwardContext>(ProcessForward);
            AddHandler<RequestContext>(ProcessRequest);
        }

        protected bool Verbose =>
            ClassTrace.IsTraceEnabled(typeof(ServiceResolver));
        protected override bool ShowEvents =>
            ClassTrace.IsTraceEnabled(typeof(ServiceResolverEventsTraceFlag));
        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(ServiceResolverIOTraceFlag));
        protected void TraceIO(string prefix, Message message)
        {
            if (ShowIO)
                Log.Create(LogSeverity.network)
                    .WithHeader("[{0,-30}] {1,-5} {2}-{3}-{4} [{5,-30}]:", this, prefix, message.Sender, message.Recipient, message.Timestamp.Ticks, message)
                    .WithData(message.ToDebugString())
                    .Submit();
        }

        private NetworkStatusMessage CreateForwardRequest(ForwardContext context)
        {
            var request = context.RequestMessage;
            // The returned message is the context's own request object, with Sender overwritten to
            // the local adapter address.
            request.Sender = Adapter.LocalAddress;

            return request;
        }

        public void Start()
        {
            Adapter.Bind(this, BindAction.Bind);
        }

        // catalog

        public override IEnumerable<Message> Transact(Message message)
        {
            // respond to response
            var sendstatus = false;
            // Transact is an iterator, so none of this runs until the caller enumerates the
            // result. Responses are handled only for their side effects and yield nothing. Only a
            // request of an unsupported type yields a RequestUnsupported status message.
            if (message.IsResponse)
            {
                switch (message)
                {
                    case NetworkStatusMessage statusresponse:
                        ReceiveResponse(statusresponse);
                        break;
                    case TransmissionStatusMessage transmissionstatus:
                        ReceiveTransmissionStatus(transmissionstatus);
                        break;
                    default:
                        Warning("W4034-13: service resolver ignored response [" + message + "].");
                        break;
                }
            }
            else
            {
                // process request
                switch (message)
                {
                    case NetworkStatusMessage networkstatus:
                        ReceiveRequest(networkstatus);
                        break;
                    // A transmission status that arrives as a request is dropped silently, with
                    // neither a warning nor a status reply.
                    case TransmissionStatusMessage _:
                        break;
                    default:
                        Warning("W3988-10: service resolver ignored [" + message + "].");
                        sendstatus = true;
                        break;
                }
            }

            if (sendstatus)
                yield return NetworkMessageFactory.CreateServiceStatusMessage(Adapter, message, ServiceStatusCode.RequestUnsupported, "M4062-12: service resolver did not support [" + message + "].");
        }

        private void ReceiveRequest(NetworkStatusMessage request)
        {
            // queue request elements (CatalogElements)
            var arguments = new List<ServiceResolverElement>();

            // build queued elements..
            TraceIO("M5067-03: sr-Q>", request);
            // Any content that is not a ServiceResolverElement aborts the whole request with an
            // exception before any element is queued. Null Contents gives a context with no
            // elements, which completes at once.
            if (request.Contents != null)
                foreach (var argument in request.Contents)
                    if (argument is ServiceResolverElement element)
                        arguments.Add(element);
                    else
                        throw new NotSupportedException("E4028-15: service resolver argument [" + argument + "] was not accepted.");

            // queue elements sequentially, request context completes after elements..
            var context = new RequestContext(request, arguments.Select(e => new ElementContext(e)));
            // The Completed handler queues the RequestContext itself for ProcessRequest to
            // dispatch. It is attached before any element is queued or SetComplete is called, so
            // completion cannot be missed.
            context.Completed += (sender, args) => QueueEvent(sender);

            if (context.HasElements)
                foreach (var element in context.Elements)
                    QueueEvent(element);
            else
                context.SetComplete(null);
        }

        private void ReceiveResponse(NetworkStatusMessage response)
        {
            TraceIO("M5067-03: sr-R>", response);

            // derive request-key, call apply-response
            var trankey = DeriveTransactionKey(response);

            // An unmatched reply, such as one for a forward that has already been cleared,
            // produces only a warning.
            if (_forwardpending.TryGetValue(trankey, out var ctx))
            {
                ctx.ApplyResponse(response);
                ClearForwardRequest(ctx);
            }
            else
                Warning(true, "W4851-12: response message unmatched.");
        }

        /// <summary>
        /// Example: a recipient that prints as A with request timestamp ticks 42 gives the key
        /// "A:42", and a null recipient gives ":42". A reply matches only if this key equals the
        /// forward's TransactionKey.
        /// </summary>
        private string DeriveTransactionKey(Message response)
            => response.Recipient?.ToString() + ":" + response.RequestTimestamp.Ticks;

        private void ReceiveTransmissionStatus(TransmissionStatusMessage response)
        {
            TraceIO("E5098-08: sr-R#", response);

            // derive request-key, call apply-exception
            var trankey = DeriveTransactionKey(response);

            if (_forwardpending.TryGetValue(trankey, out var ctx))
            {
                // The pending forward fails with an exception carrying the transmission status
                // code instead of receiving a response.
                ctx.SetFailed(new TransmissionErrorException(response.StatusCode, "E5098-08: service resolver request failed."));
                ClearForwardRequest(ctx);
            }
            else
                Warning(true, "W5098-07: transmission status message unmatched.");
        }

        private void ProcessRequest(RequestContext context)
        {
            try
            {
                // A context that is not completed dispatches nothing. A failure while dispatching
                // is logged as a warning instead of being thrown out of the handler.
                if (context.IsCompleted)
                {
                    TraceIO("M5067-03: <R-sr", context.Response);
                    Adapter.Dispatch(context.Response);
                }
            }
            catch (Exception e)
            { Warning("W4034-12: response generation error:", e); }
        }

        private void ProcessElement(ElementContext context)
        {
            try
            {
                // Any exception thrown by an action, including the unsupported-action one, still
                // completes the element with that exception as the reason.
                switch (context.Request.Action)
                {
                    case ServiceResolverAction.Publication:
                        Publication(context);
                        break;
                    case ServiceResolverAction.Revoke:
                        Revocation(context);
                        break;
                    case ServiceResolverAction.Lookup:
                        Lookup(context);
                        break;
                    default:
                        throw new NotSupportedException("E2028-16: service resolver action [" + context.Request.Action + "] was not supported.");
                }

            }
            catch (Exception e)
            {
                Warning(true, "W4047-11: service resolver element [" + context + "] failed [" + e.GetType().Name + "]:\n" + e.ToSummaryString(), e);
                context.SetComplete(e);
            }
        }

        private void ProcessForward(ForwardContext context)
        {
            try
            {
                // The forward is registered before dispatch so that a fast reply can still find
                // it. If creating, registering or dispatching throws, the context completes with
                // that error.
                var msg = CreateForwardRequest(context);
                RegisterForwardRequest(context);
                Adapter.Dispatch(msg);
            }
            catch (Exception e)
            { context.SetComplete(e); }
        }

        private void RegisterForwardRequest(ForwardContext context)
        {
            // Indexer assignment replaces an earlier context with the same key instead of
            // throwing.
            _forwardpending[context.TransactionKey] = context;
        }

        private void ClearForwardRequest(ForwardContext context)
        {
            _forwardpending.Remove(context.TransactionKey);
        }

        private void Publication(ElementContext context)
        {
            var request = context.Request;
            var status = ServiceResolverStatusCode.Successful;

            // A publication without endpoints is not written to the catalog. It completes with
            // BindingsUnavailable and no exception.
            if (request.Endpoints != null)
            {
                // write service
                var cr = Catalog.Write(request);
                // The |= keeps WasModified true once any write has changed the catalog.
                context.WasModified |= cr.Modified;
                // Hop limits forwarding: with MaximumDepth 2, elements at hops 0 and 1 forward and
                // hop 2 does not. The skip of this resolver's own address compares references, so
                // an equal but separate address object is still forwarded to.
                if (context.Hop < request.MaximumDepth)
                    foreach (var catentry in cr.Forwards)
                        if (!object.ReferenceEquals(catentry.AdapterAddress, Address))  // send to remote-adapter
                            QueueEvent(new PublishForwardContext(context, catentry));
            }
            else
            {
                Warning(true, "W4122-01: service publication was missing endpoints.");
                status = ServiceResolverStatusCode.BindingsUnavailable;
            }

            context.Status = status;
            context.SetComplete(null);
        }

        private void Revocation(ElementContext context)
        {
            var request = context.Request;
            var status = ServiceResolverStatusCode.Successful;

            // A revocation is written like a publication but without the endpoints check. It
            // reports Successful whenever the write returns normally.
            var cr = Catalog.Write(request);
            if (context.Hop < request.MaximumDepth)
                foreach (var catentry in cr.Forwards)
                    if (!object.ReferenceEquals(catentry.AdapterAddress, Address)) // send to remote-adapter
                        QueueEvent(new PublishForwardContext(context, catentry));

            context.Status = status;
            context.SetComplete(null);
        }

        private void Lookup(ElementContext context)
        {
            var request = context.Request;
            var status = ServiceResolverStatusCode.Successful;
            var reason = null as Exception;

            try
            {
                // local lookup
                context.Endpoints = Catalog.Read(request.ServiceName).ToList();

                // forward lookup
                if (0 < request.MaximumDepth)
                {
                    // Local results are stored in Endpoints first. Unlike publications, lookups
                    // check MaximumDepth itself rather than Hop before forwarding.
                    var raddrs = Adapter.GetAdapterBindings(BindScope.Default)
                        .Select(e => e.AdapterAddress)
                        .ToHashSet();

                    // Remove drops the local address, using set equality, and reports whether it
                    // was bound. Bindings {local, R1, R2} give two forwards with hasLocalBind
                    // true. Bindings {local} alone forward nothing and succeed with only local
                    // results.
                    var hasLocalBind = raddrs.Remove(Address);

                    if (raddrs.Any())
                    {
                        Trace(Verbose, "R4034-14: lookup forward to " + raddrs.Count() + " address(es) ...");
                        // Each remote resolver is asked, as a publication goes to each adapter: one
                        // alone may not know a service that published before it was connected.
                        foreach (var raddr in raddrs)
                            QueueEvent(new LookupForwardContext(context, request, new[] { raddr })); // address-list cannot contain local-address
                    }
                    else if (!hasLocalBind) // local adapter not included
                    {
                        // The lookup fails, with BindingsUnavailable and a ServiceLookupException
                        // as the reason, only when there are no bindings at all.
                        Warning(ShowWarnings, "W4034-54: lookup addresses unavailable, NOT forwarding.", request.ToDebugString());
                        reason = new ServiceLookupException("E4034-54: lookup addresses unavailable, NOT forwarding.");
                        status = ServiceResolverStatusCode.BindingsUnavailable;
                    }
                }
            }
            catch (Exception e)
            {
                // service-name validation failed: service verification disabled, will not occur
                status = ServiceResolverStatusCode.InvalidServiceName;
                // Any exception in this block, including one from Catalog.Read, is reported as
                // InvalidServiceName, and Endpoints then stays unassigned.
                reason = e;
            }

            context.Status = status;
            context.SetComplete(reason);
        }
    }
}
