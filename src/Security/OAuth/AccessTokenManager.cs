/*
 * Serializes OAuth bearer-token acquisition through one process-wide event queue, caching one
 * token per user name and resource URI. The public static calls wrap each request as an event and
 * queue it on the singleton. The handlers then find or create an AccessTokenEntry, which either
 * answers from its cached token or starts an authentication on its WebAuthenticationClient and
 * parks the request. When that authentication finishes, its continuation queues an
 * AuthenticationResultEvent, so the entry's token, expiry and parked requests are updated from a
 * handler. RegisterToken seeds an entry with a token obtained elsewhere, and Clear fails every
 * parked request and drops all entries.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

using Common;
using Common.Stateful;

#pragma warning disable CS0219

namespace Security.OAuth
{
    /////////////////////////////
    //
    //  ACCESS TOKEN MANAGER
    //
    /////////////////////////////

    using Credential = AccessTokenManager.CredentialFactory;

    public
    class AccessTokenManager : StatefulObject
    {
        /// <summary>
        /// Created on first use of Instance; the constructor is private, so this is the only
        /// instance, and it owns the entry table and the handlers.
        /// </summary>
        static readonly Lazy<AccessTokenManager> _instance = new Lazy<AccessTokenManager>(() => new AccessTokenManager());

        /// <summary>
        /// new hides the base Instance member, so callers get the typed singleton.
        /// </summary>
        public static new
        AccessTokenManager Instance => _instance.Value;

        //  CREDENTIAL_FACTORY - callback that returns credential object for this request: (ResourceURI, UserName) => credential

        public
        delegate object CredentialFactory(string uri, string username);

        /// <summary>
        /// Wires each event type to its handler; all changes to _entries and to each entry's token
        /// happen inside these handlers.
        /// </summary>
        AccessTokenManager()
        {
            _entries = new Dictionary<string, AccessTokenEntry>();

            AddHandler<AcquireTokenEvent>((e) => ProcessAcquireToken(e));
            AddHandler<AuthenticationResultEvent>((e) => ProcessAuthenticationResult(e));

            AddHandler<RegisterTokenEvent>((e) => ProcessRegisterToken(e));
            AddHandler<ClearEvent>((e) => ProcessClear(e));
        }

        protected override
        bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(AccessTokenManager));

        /// <summary>
        /// Static so the nested AccessTokenEntry code can test it through the class name; it checks
        /// the same trace switch as ShowEvents.
        /// </summary>
        protected static
        bool ShowClient => ClassTrace.IsTraceEnabled(typeof(AccessTokenManager));

        protected
        bool Verbose => ClassTrace.IsTraceEnabled(this.GetType());

        public static
        AccessToken AcquireToken(TokenRequest qtoken, Credential credential)	//  ACQUIRE_ACCESSTOKEN
        {
            // Blocks until the handler has completed the event; the result is the cached or newly
            // acquired token.
            var e = Instance.QueueEvent(new AcquireTokenEvent(qtoken, credential)).WaitAndValidate();
            return e.Result;
        }

        public static 
        Task<AccessToken> AcquireTokenAsync(TokenRequest qtoken, Credential credential = null)
        {
            // When credential is null, the entry keeps whatever factory an earlier request gave
            // it; if there never was one, the event is completed with the NotSupportedException
            // that the entry raises.
            var e = Instance.QueueEvent(new AcquireTokenEvent(qtoken, credential));
            return e.Task;
        }

        //  REGISTER_TOKEN - use to inform manager of the most-recent full token value
        //  For the benefit of internal classes that distribute tokens to other objects, this method asynchronously informs the token manager
        //  to add a new token for the specified server instance.

        public static
        Task RegisterToken(TokenRequest qtoken, AccessToken atoken)
        {
            // The task finishes once the handler has stored the token on the entry for this user
            // and URI, creating the entry if needed.
            var t = Instance.QueueEvent(new RegisterTokenEvent(qtoken, atoken));
            return t.Task;
        }

        //  CLEAR_TOKENS - forget all outstanding access tokens

        public static
        void Clear()
        {
            // Waits until every parked request has been failed and the table has been emptied.
            var e = Instance.QueueEvent(new ClearEvent()).WaitAndValidate();
        }

        /// <summary>
        /// Base for events keyed by a TokenRequest; its URI and user name select the entry.
        /// </summary>
        abstract
        class TokenEvent : WaitableEventTaskBase<AccessToken>
        {
            public string ResourceURI => Request.URI;

            public string UserName => Request.UserName;

            public TokenRequest Request { get; }

            public
            TokenEvent(TokenRequest request)
            {
                Request = request;
            }
        }

        //  ACQUIRE_TOKEN_EVENT 

        class AcquireTokenEvent : TokenEvent
        {
            public Credential Credential { get; }
            
            public
            AcquireTokenEvent(TokenRequest qtoken, CredentialFactory credential) : base(qtoken)
            {
                Credential = credential;
            }
        }

        // AUTHENTICATION_RESULT_EVENT 

        class AuthenticationResultEvent : EventBase
        {
            /// <summary>
            /// Carries an authentication outcome from the client's task continuation back onto the
            /// queue: Token on success, Error on failure or cancellation.
            /// </summary>
            public Exception Error { get; }
            public AccessToken Token { get; }
            public AccessTokenEntry Entry { get; }

            public
            AuthenticationResultEvent(AccessTokenEntry entry, AccessToken token, Exception error = null)
            {
                Entry = entry;
                Token = token;
                Error = error;
            }
        }

        //  REGISTER_TOKEN_EVENT - add an already-acquired token to the token table (used by the server when distributing tokens to endpoint)

        class RegisterTokenEvent : TokenEvent
        {
            public AccessToken Token { get; }

            public
            RegisterTokenEvent(TokenRequest request, AccessToken token) : base(request)
            {
                Token = token;
            }
        }

        //  CLEAR_EVENT - remove all tokens from this process

        class ClearEvent : WaitableEventBase
        {
            public
            ClearEvent()
            {
            }
        }

        //  ACCESS_TOKEN_ENTRY - holds a physical real-time WebAuthenticationClient against the service, takes care of token

        class AccessTokenEntry
        {
            /// <summary>
            /// One entry exists per user-and-URI key; it owns a lazily created client, a lazily
            /// invoked credential factory, the last good token with its expiry, and a queue of
            /// acquire events waiting on an authentication in flight.
            /// </summary>
            public string URI => Request.URI;
            public WebAuthenticationClient Client => _client.Value;
            public object Credential => _credential.Value;
            public string UserName => Request.UserName;

            public Exception Error { get; private set; }
            public DateTime Expires { get; private set; }

            protected TokenRequest Request { get; }

            readonly
            Lazy<WebAuthenticationClient> _client;

            /// <summary>
            /// Acquire events parked by Start until Complete resolves them with the token or the
            /// error.
            /// </summary>
            readonly 
            WaitableEventQueue<AcquireTokenEvent> _waiters;
            CredentialFactory _credentialfactory;

            /// <summary>
            /// Rebuilt whenever the factory changes, so the next read invokes the new factory;
            /// until then the first credential produced is reused.
            /// </summary>
            Lazy<object> _credential;

            Task<AccessToken> _acquiretoken;

            AccessToken _token;

            public
            AccessTokenEntry(TokenRequest request)
            {
                Request = request;
                _client = new Lazy<WebAuthenticationClient>(() => new WebAuthenticationClient(URI));
                _credential = new Lazy<object>(() => ValidateCredential());

                _waiters = new WaitableEventQueue<AcquireTokenEvent>();
            }

            public string
            ToDebugString() => "(" + UserName + "|" + URI + ")";

            object
            ValidateCredential()
            {
                object result;
                // Runs on the first read of Credential, which happens in Start only when a new
                // authentication is needed; a missing factory throws, and ProcessAcquireToken
                // turns that into a failed request.
                if (_credentialfactory is not null)
                    result = _credentialfactory.Invoke(URI, UserName);
                else
                    throw new NotSupportedException("E4656-09: access-token credential (" + UserName + ", " + URI + ") factory unavailable.");
                return result;
            }

            public
            AccessTokenEntry WithCredential(CredentialFactory credential)
            {
                // A null or unchanged factory leaves the current one and its cached credential in
                // place; returning this allows the chained call in ProcessAcquireToken.
                if (credential is not null && credential != _credentialfactory)
                {
                    _credentialfactory = credential;
                    _credential = new Lazy<object>(() => ValidateCredential());
                }
                return this;
            }

            public
            void Start(AcquireTokenEvent e)
            {
                // A token counts only while one exists and the current UTC time is before Expires.
                if (!IsTokenValid())
                {
                    AccessTokenManager.Instance.Trace(AccessTokenManager.ShowClient, "M4679-06: ATM client " + ToDebugString() + " acquire credential ...");

                    // Reading Credential here may invoke the factory; if it throws, nothing has
                    // been enqueued yet and only this event fails.
                    _acquiretoken = this.Client.Authenticate(Credential);
                    _waiters.Enqueue(e);

                    // The continuation changes no entry state; it queues the outcome so Complete
                    // runs in the manager's handler. A faulted task reports its
                    // AggregateException, a cancelled one reports TaskCanceledException, and only
                    // a completed task supplies t.Result.
                    _acquiretoken.ContinueWith(t => {
                        Exception error = null;
                        AccessToken result = null;
                        var te = t.Exception;

                        if (te is not null)
                        {
                            AccessTokenManager.Instance.Warning(AccessTokenManager.ShowClient, "W4287-16: ATM client "  + ToDebugString() + " error [" + te.GetType().Name + "]:", te);
                            error = te;
                        }
                        else if (t.IsCanceled) {
                            error = new TaskCanceledException();
                        }
                        else {
                            AccessTokenManager.Instance.Trace(AccessTokenManager.ShowClient, "M4287-05: ATM client " + URI.Quote() + " succeeded.");
                            result = t.Result;
                        }


                        AccessTokenManager.Instance.QueueEvent(new AuthenticationResultEvent(this, result, error));
                    });

                    AccessTokenManager.Instance.Trace(AccessTokenManager.ShowClient, "M4287-05: ATM client " + URI.Quote() + " start ...");
                }
                else
                {
                    // Cached path: the event completes at once without contacting the service.
                    e.Result = _token;
                    e.Complete(Error);
                }
            }

            public
            void Complete(AccessToken token, Exception error)
            {
                if (error is null)
                {
                    // Expiry is set 20 seconds before the reported lifetime ends. Example:
                    // expires_in 3600 gives now + 3580 s; expires_in 0 or below means no expiry;
                    // expires_in 10 gives a time 10 s in the past, so the next request
                    // authenticates again.
                    if (0 < token.expires_in)
                    {
                        Expires = DateTime.UtcNow.AddSeconds(token.expires_in - 20);
                    }
                    else
                    {
                        Expires = DateTime.MaxValue;
                    }

                    _token = token;
                    AccessTokenManager.Instance.Trace(AccessTokenManager.ShowClient, "M4679-05: ATM client " + ToDebugString() + " token assigned, expires " + Expires.ToString("O") + ".");

                    // Parked requests are resolved with the newly stored token.
                    _waiters.Complete(null, u=>u.Result = _token);
                }
                else
                {
                    // On failure the parked requests get the error, while any earlier token and
                    // Expires stay as they were.
                    _waiters.Complete(error, null);
                }
            }

            bool
            IsTokenValid()
            {
                bool result = false;

                if (_token != null)
                {
                    result = DateTime.UtcNow < Expires;
                }

                return result;
            }
        }

        /// <summary>
        /// Keyed by user name and URI joined with "@"; see GetEntry.
        /// </summary>
        readonly
        Dictionary<string, AccessTokenEntry> _entries;

        void ProcessAcquireToken(AcquireTokenEvent e)
        {
            var entry = GetEntry(e.Request, true);

            try
            {
                // The factory is updated before Start, so a new credential source takes effect for
                // this very request.
                entry.WithCredential(e.Credential).Start(e);
            }
            catch (Exception x)
            {
                Warning(true, "W4514-13: ATM client " + entry.ToDebugString() + " acquisition error: " + x.Message, x);
                // Only this event fails; other requests parked on the entry are unaffected.
                e.Complete(x);
            }
        }

        void ProcessAuthenticationResult(AuthenticationResultEvent e)
        {
            e.Entry.Complete(e.Token, e.Error);
        }

        void ProcessRegisterToken(RegisterTokenEvent e)
        {
            Exception error = null;

            try
            {
                var entry = GetEntry(e.Request, true);
                // Treated as a successful authentication: the token's expiry is computed and any
                // requests parked on the entry receive it.
                entry.Complete(e.Token, null);

                Trace(Verbose, "M4657-04: ATM client " + entry.ToDebugString() + " registered.");
            }
            catch (Exception x)
            {
                Warning(true, "W4655-10: ATM registration error: " + x.Message, x);
            }

            // Registration failures are only logged; the caller's task completes either way.
            e.Complete(error);
        }

        void ProcessClear(ClearEvent e)
        {
            foreach (var item in _entries.Values)
            {
                // Parked requests fail with ObjectDisposedException before the entries are
                // dropped, so no waiter is left without an answer.
                item.Complete(null, new ObjectDisposedException(nameof(AccessTokenManager)));
            }

            _entries.Clear();
            e.Complete(null);
        }

        AccessTokenEntry GetEntry(TokenRequest qtoken, bool createif)
        {
            // OfType<string> drops a null part: user "u" and URI "r" give "u@r", while a null user
            // name gives just "r", shared by every request for that URI without a user.
            var key = new[] {qtoken.UserName, qtoken.URI}.OfType<string>().ToSeparatorList("@");

            // The non-short-circuit & always runs the lookup; a new entry is made only when the
            // key is missing and createif is true, and otherwise a missing key returns null.
            if (!_entries.TryGetValue(key, out var entry) & createif)
            {
                entry = new AccessTokenEntry(qtoken);
                _entries.Add(key, entry);

                Trace(Verbose, "M4287-02: ATM client " + entry.ToDebugString() + " added.");
            }

            return entry;
        }
    }
}
