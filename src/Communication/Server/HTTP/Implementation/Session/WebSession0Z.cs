/*
 * Forms the outer session layer used outside event processing: public operations and manager
 * notifications become queued events, and upgrade, downgrade and synchronization without a
 * completion callback block until their event completes. Loading runs as a sequence of events:
 * PrepareForLoad moves an initial session to load pending, AddedToManager then reads the
 * "$manifest" item, and a found manifest arrives as a ManifestEvent that makes the session ready,
 * while a missing one leaves it in the manifest-not-found state. A blank session becomes ready
 * once the manager has persisted it.
 */
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Security;
using Security.Interfaces.Authentication;
using System;
using System.Threading;

namespace Communication.Server.HTTP.Implementation.Session
{
    /// <summary>
    /// This is client web session abstraction outside of events processing context.
    /// </summary>
    public abstract class WebSession0Z : WebSession07Synchronization, IWebBrowserSession, INetworkSession, IServiceProvider, IAuthenticationSite, IWebBrowserSessionToManager
    {
        /// <summary>
        /// Shared by all sessions in the process and incremented atomically, so concurrent
        /// constructors each get their own sequence number.
        /// </summary>
        private static int _sequencecounter = 0;
        private readonly int _sequence;
        /// <summary>
        /// Exactly 32 bytes, as checked in the constructor.
        /// </summary>
        private readonly byte[] _sessionid;
        public bool ExpirationChanged { get; set; }
        private readonly object _lockobj = new object();
        private SessionManifest _manifest;

        public override string ID => _sessionid.ToBase32();
        public bool IsActive => State is IIdleSessionState;
        public bool IsPairing => State is PairingSessionState;
        public override byte[] SessionIdentifier => _sessionid.CloneBuffer();
        /// <summary>
        /// Initialised with an empty delegate, so raising it needs no null check.
        /// </summary>
        public event EventHandler StateChanged = delegate { };
        protected override int Sequence => _sequence;
        protected override IWebBrowserSession Session => this;
        public int RefreshSessionTrigger = 600;
        public virtual string PairingInitiatorUPN { get; }
        public override object PhysicalAddress => Manifest?.ClientAddress;
        public sealed override SessionManifest Manifest => _manifest;

        protected WebSession0Z(IWebSessionManager manager, byte[] id)
            : base(manager)
        {
            // A null identifier, or one of any length other than 32, is rejected before any field
            // is set.
            if (id == null || id.Length != 32)
                throw new ArgumentException("E2860-01: WEB session session identifier bytes were not accepted.");

            _sequence = Interlocked.Increment(ref _sequencecounter);
            _sessionid = id;

            AddHandler<AddedToManagerEvent>(ProcessAddedToManager);
            AddHandler<PrepareForLoadEvent>(ProcessPrepareForLoad);
            AddHandler<AttachEvent>(ProcessAttach);
            AddHandler<ManifestEvent>(ProcessManifest);
            AddHandler<PersistSessionEvent>(ProcessPersistSession);

            Trace("ctor.");
        }

        protected void Trace(string format, params object[] args)
        {
            if (ClassTrace.IsTraceEnabled(typeof(WebSessionTraceFlag)))
                Log.Debug("[" + ToString() + "] " + format, args);
        }

        public virtual void Upgrade(string upn, object autharg)
        {
            QueueEvent(new UpgradeEvent(upn, autharg)).WaitAndValidate();
        }

        public virtual void Downgrade()
        {
            QueueEvent(new DowngradeEvent()).Wait().ValidateSuccess();
        }

        #region IWebBrowserSession

            public HostProfile           Host             {get; set;}
            public string                LocalUPN         {get; protected set;}
            public ISecurityPrincipal    ClientIdentity   => Principal;
            public string                LocalAlias       {get; protected set;}
            public string                ExpirationStatus => null;

            /// <summary>
            /// Manifests go through ManifestEvent; any other service goes to OnAttachService
            /// through AttachEvent.
            /// </summary>
            public virtual void Attach(object service)
            {
                var manifest = service as SessionManifest;
                if (manifest != null)
                    QueueEvent(new ManifestEvent(manifest));
                else
                    QueueEvent(new AttachEvent(service));
            }

            public virtual void ReportPersisted(SessionManifest manifest)
            {
            }

        #endregion

        #region IWebSessionToManager

            void IWebBrowserSessionToManager.SessionAdded()
            { 
                QueueEvent(new AddedToManagerEvent());
            }

            /// <summary>
            /// Only queues the expiry event and always answers false.
            /// </summary>
            bool IWebBrowserSessionToManager.SessionExpired()
            {
                QueueEvent(new ExpiredEvent());
                return false;
            }

            void IWebBrowserSessionToManager.PrepareForLoad()
            {
                QueueEvent(new PrepareForLoadEvent());
            }

            void IWebBrowserSessionToManager.Unload()
            {
                QueueEvent(new UnloadEvent());
            }

        #endregion

        public void SetBlank()
        {
            SetState(new BlankSessionState());
        }

        /// <summary>
        /// With a completion callback the call returns after queuing and the callback runs when the
        /// event completes; without one the caller waits for the action to finish.
        /// </summary>
        public void Synchronize(Action action, Action completion = null)
        {
            var e = new SynchronizeEvent(action);
            if (completion != null)
                e.OnComplete += (sender, args) => completion();
            e = QueueEvent(e);
            if (completion == null)
                e.WaitAndValidate();
        }

        protected override void OnTriggerStateChanged()
        {
            StateChanged(this, null);
        }

        protected override object LoadItem(string key) => Manager.LoadItem(this, key);
        protected override void   PersistItem(string key, object item) => Manager.PersistItem(this, key, item);

        /// <summary>
        /// Only a session waiting for its load reads the manifest; in other states the event has no
        /// effect.
        /// </summary>
        private void ProcessAddedToManager(AddedToManagerEvent e)
        {
            if (State is LoadPendingSessionState)
            {
                // Query manifest from session storage:
                LoadSessionManifest();
            }
        }

        /// <summary>
        /// The manifest is kept only in a state that accepts manifests; otherwise the event is
        /// reported as unhandled. Either way, a session still loading or without a manifest then
        /// becomes ready.
        /// </summary>
        private void ProcessManifest(ManifestEvent e)
        {
            // Delegated by session manager:
            if (State is AcceptManifestSessionState)
            {
                _manifest = e.Manifest;
            }
            else
                ReportUnhandledEvent(e);

            // Complete manifest loading attempt:
            if (State is LoadPendingSessionState)
            {
                SetState(new ReadySessionState());
            }
            else if (State is ManifestNotFoundSessionState)
            {
                // Proceed as planned, user will be given new session in any case.
                SetState(new ReadySessionState());
            }
        }

        private void ProcessPrepareForLoad(PrepareForLoadEvent e)
        {
            if (State is InitialSessionState)
                SetState(new LoadPendingSessionState());
        }

        private void ProcessAttach(AttachEvent e)
        {
            OnAttachService(e.Service);
        }

        /// <summary>
        /// Only a blank session is written to storage and made ready; a persist failure is queued
        /// as a PersistErrorEvent rather than thrown, and other states ignore the request.
        /// </summary>
        private void ProcessPersistSession(PersistSessionEvent e)
        {
            // Try storing session in persistent session storage:
            if (State is BlankSessionState)
            {
                try
                {
                    this.Manager.Persist(this);
                    SetState(new ReadySessionState());
                }
                catch (Exception x)
                {
                    QueueEvent(new PersistErrorEvent(x));
                }
            }
            else if (State is ManifestNotFoundSessionState)
            {
                // OK
            }
        }

        /// <summary>
        /// Loads the session manifest from session storage.
        /// </summary>
        private void LoadSessionManifest()
        {
            // A stored value of any other type is rejected with an exception rather than treated
            // as missing.
            object item = Manager.LoadItem(this, "$manifest");

            SessionManifest manifest;
            if (item is SessionManifest)
                manifest = (SessionManifest)item;
            else if (item == null)
                manifest = null;
            else
                throw new ArgumentException("E2625-05: WEB session expected manifest, got [" + item + "].");

            // Manifest not found:
            if (manifest == null)
                SetState(new ManifestNotFoundSessionState());
            else
                QueueEvent(new ManifestEvent(manifest));
        }

        #region Attachments

            /// <summary>
            /// Virtual so derived sessions can handle attachments; this default throws for any
            /// service.
            /// </summary>
            protected virtual void OnAttachService(object service)
            {
                throw new NotSupportedException("E2625-03: WEB session [" + this + "] cannot attach [" + service + "].");
            }
        #endregion

    }
}
