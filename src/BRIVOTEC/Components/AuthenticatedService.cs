/*
 * Service node that puts every transaction through session authentication held in SAM. SAM answers
 * authentication requests, while authentication replies and other responses go to the matching
 * session. An ordinary request is enqueued in the session for its recipient and sender. Depending
 * on the returned status, it then runs through the base transaction, triggers an authentication
 * request back to the client, or waits. When a reply settles a session, its pending requests are
 * requeued as one RequestContinueEvent, or on abort the abort messages are sent. Relay requests
 * get a fixed reply unless a subclass overrides OnRelayRequestReceived.
 */
using System.Collections.Generic;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Components.Abstract;
using BRIVOTEC.Components.Security;
using BRIVOTEC.Network.Physical;
using Common;
using Common.Buffering;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Components
{
    public abstract class AuthenticatedService: UserNetworkNode
    {
        public ServiceAuthentication SAM { get; }

        public AuthenticatedService(INetworkAdapter adapter, NetworkAddress address = null)
            : base(adapter, address)
        {
            Tag = $"{Common.ObjectNumberFactory.GetNextID()}";
            SAM = new ServiceAuthentication();
            Trace(ShowVerbose, $"M4075-03: using address {Address}.");
        }

        protected virtual bool ShowVerbose => false;

        protected override IEnumerable<Message> OnTransact(Message message)
        {
            if(message is AuthenticationMessage auth)
            {
                if(auth.IsRequest)
                {
                    // handle client auth request
                    yield return SAM.ReceiveRequest(auth);
                } else
                {
                    // handle client responses to our auth request
                    foreach(Message response in ReceiveAuthResponse(message))
                    {
                        yield return response;
                    }
                }
            } else
            {
                // not an auth request, but maybe it need auth handling inside
                AuthenticationSession session = SAM.AcquireSession(message.Recipient, message.Sender, true);

                if(message.IsRequest)
                {
                    SessionRequestStatus status = session.EnqueueServiceRequest(message);
                    switch(status)
                    {
                        case SessionRequestStatus.Pass:
                            // passthrough this request, no consequences
                            foreach(Message outgoing in base.OnTransact(message))
                            {
                                yield return outgoing;
                            }
                            break;
                        case SessionRequestStatus.Authenticate:
                            // request was enqueued, but authentication work needed before
                            yield return session.BeginAuthRequest();
                            break;
                        // Nothing goes out now: the request stays queued in the session until
                        // ReceiveAuthResponse reads it for a RequestContinueEvent or aborts it.
                        case SessionRequestStatus.Wait:
                            // request was enqueued, and must wait to complete authentication procedure
                            break;
                    }
                } else
                {
                    // pass response to session
                    foreach(Message response in ReceiveAuthResponse(message))
                    {
                        yield return response;
                    }

                    // Process service response to the request after authentication complete (or fail)
                    OnResponseReceived(message);
                }
            }
        }

        protected override bool OnRequestReceived(Message message)
        {
            // Relay messages try OnRelayRequestReceived first; the base handler runs for every
            // other message and for a relay the override returned false for.
            bool doworkdone = false;

            switch(message)
            {
                case RelayMessage relay:
                    doworkdone = OnRelayRequestReceived(relay);
                    break;
            }

            if(!doworkdone)
            {
                doworkdone = base.OnRequestReceived(message);
            }

            return doworkdone;
        }


        /// <summary>
        /// As an iterator this runs lazily, so SAM.ReceiveResponse is called only when the caller
        /// enumerates, as both callers do with foreach. A null session yields nothing. Continue
        /// hands the pending requests back through the event queue instead of yielding them. Abort
        /// yields each message AbortPendingUserRequests returns.
        /// </summary>
        private IEnumerable<Message> ReceiveAuthResponse(Message message)
        {
            AuthenticationSession session = SAM.ReceiveResponse(this, message);

            if(session != null)
            {
                SessionResponseStatus status = session.GetResponseStatus();
                switch(status)
                {
                    case SessionResponseStatus.Continue:
                        QueueEvent(new RequestContinueEvent(session.ReadPendingUserRequests()));
                        break;
                    case SessionResponseStatus.Abort:
                        foreach(Message outgoing in session.AbortPendingUserRequests())
                        {
                            yield return outgoing;
                        }
                        break;
                    case SessionResponseStatus.NoEffect:
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Default relay handling logs a warning and sends a response stamped with a unique time.
        /// It then writes a fixed UTF-8 text into the body of that sent response, flushes it, and
        /// reports the request handled so the base handler is skipped.
        /// </summary>
        protected virtual bool OnRelayRequestReceived(RelayMessage request)
        {
            Trace(true, LogSeverity.warning, $"W5060-04: TODO: override [OnRelayRequestReceived].");
            RelayMessage response = RelayMessage.CreateResponse(request);
            response.Timestamp = Common.UniqueTimeSource.GetUniqueTime();
            Send(response);

            response.Body.Write("W5060-04: not implemented.".ToUTF8());
            response.Body.Flush();
            return true;
        }
    }
}
